namespace IxveLor.Infrastructure.Installation.Msi;

/// <summary>What every Windows Installer operation names: the product and its codes.</summary>
public abstract class MsiProductRequest
{
    public Guid ProductId { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public Guid? UpgradeCode { get; set; }
    public Guid? ProductCode { get; set; }
}

/// <summary>First install of a release delivered as an MSI package.</summary>
public class MsiInstallRequest : MsiProductRequest
{
    public Guid ReleaseId { get; set; }
    public Guid MachineId { get; set; }
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string? Checksum { get; set; }
}

/// <summary>Update of an installed product to a newer MSI package.</summary>
public class MsiUpdateRequest : MsiInstallRequest
{
    public Guid? InstallationId { get; set; }

    /// <summary>The version installed now, for the log.</summary>
    public string? CurrentVersion { get; set; }
}

public class MsiUninstallRequest : MsiProductRequest
{
    public Guid? InstallationId { get; set; }
}

public class MsiRepairRequest : MsiProductRequest
{
}
