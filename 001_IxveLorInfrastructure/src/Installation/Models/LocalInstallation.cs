/*
 * Data record for one product found on this machine; each detector fills only the fields it knows,
 * so ProductCode, MainDllPath, BundleName and UpgradeCode may be unset.
 */
namespace IxveLor.Infrastructure.Installation.Models;

/// <summary>One product found installed on this machine.</summary>
public class LocalInstallation
{
    public string ProductSlug { get; set; } = string.Empty;
    public string? Version { get; set; }
    public DistributionType DistributionType { get; set; }
    public string InstallPath { get; set; } = string.Empty;
    public string? MainDllPath { get; set; }
    public Guid? UpgradeCode { get; set; }
    public Guid? ProductCode { get; set; }
    public string? BundleName { get; set; }
    public DateTime InstalledAt { get; set; }
}
