namespace IxveLor.Infrastructure.Installation.Models;

/// <summary>An installation the server holds for this machine.</summary>
public class ServerInstallation
{
    public Guid InstallationId { get; set; }
    public Guid? UpgradeCode { get; set; }
    public string ProductSlug { get; set; } = string.Empty;
}
