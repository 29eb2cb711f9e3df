namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// A product the server has recorded as installed on a machine, with its update and licence state.
/// </summary>
public class InstalledProductDto
{
    public Guid InstallationId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? ProductSlug { get; set; }
    public string? IconUrl { get; set; }
    public Guid ReleaseId { get; set; }
    public string InstalledVersion { get; set; } = string.Empty;
    public DateTime InstalledAt { get; set; }
    /// <summary>State of the installation record ("Active", "Uninstalled", ...); missing reads as active.</summary>
    public string? Status { get; set; }
    public bool HasUpdate { get; set; }
    public string? AvailableVersion { get; set; }
    public Guid? AvailableReleaseId { get; set; }
    /// <summary>The installed version is newer than anything published (a withdrawn release).</summary>
    public bool? InstalledNewerThanPublished { get; set; }
    public string? DistributionType { get; set; }
    public string? LicensingMode { get; set; }
    public Guid? UpgradeCode { get; set; }
    public Guid? ProductCode { get; set; }
    public LicenseInfoDto? License { get; set; }
    /// <summary>Name of the <see cref="IxveLor.Infrastructure.Installation.InstalledAccessState"/> the server decided.</summary>
    public string? AccessState { get; set; }
    public bool CanStartTrial { get; set; }
    public int? TrialDays { get; set; }
    public bool? IsProductBlocked { get; set; }
    public bool? OffersFreeTier { get; set; }
    /// <summary>The machine that holds the user's seat, when it is another one.</summary>
    public string? SeatHolderMachineName { get; set; }
    public DateTime? SeatHolderSeenAt { get; set; }
}
