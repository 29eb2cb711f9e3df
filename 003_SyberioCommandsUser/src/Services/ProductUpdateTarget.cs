namespace Syberio.Commands.User.Services;

/// <summary>
/// Snapshot of a registry-driven product that needs an update.
/// It is free of <c>System.Windows</c> dependencies.
/// </summary>
public sealed class ProductUpdateTarget
{
    public Guid InstallationId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductSlug { get; set; } = string.Empty;
    /// <summary>
    /// Nullable yet defaults to an empty string, so an unset value reads as empty rather than null
    /// until a caller assigns null.
    /// </summary>
    public string? InstalledVersion { get; set; } = string.Empty;
    public string? AvailableVersion { get; set; }
    public Guid? AvailableReleaseId { get; set; }
    public string? DistributionType { get; set; }
    public Guid? UpgradeCode { get; set; }
    public Guid? ProductCode { get; set; }
}
