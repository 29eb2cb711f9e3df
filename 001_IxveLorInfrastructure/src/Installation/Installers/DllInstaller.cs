/*
 * Detects plug-in DLL products from the components the PackageContentsManager scans. The slug
 * overload rescans on each call, takes the first component whose slug matches ignoring case, and
 * passes it to the component overload. That overload reports the product as installed only while
 * its DLL file exists, and builds a LocalInstallation from the component entry.
 */
using IxveLor.Infrastructure.Installation.Models;

namespace IxveLor.Infrastructure.Installation.Installers;

/// <summary>Products delivered as a plug-in DLL listed in the platform's components.json.</summary>
public class DllInstaller : IProductInstaller
{
    private readonly PackageContentsManager _packageContentsManager;

    public DllInstaller(PackageContentsManager packageContentsManager)
    {
        _packageContentsManager = packageContentsManager ?? throw new ArgumentNullException(nameof(packageContentsManager));
    }

    public DistributionType SupportedType => DistributionType.PluginDll;

    public async Task<LocalInstallation?> DetectInstallationAsync(string productSlug, CancellationToken ct = default)
    {
        var scan = await _packageContentsManager.ScanComponentsAsync(ct).ConfigureAwait(false);
        // With duplicate slugs the first scanned component wins; a slug with no component gives
        // null without touching the disk.
        var component = scan.Components.FirstOrDefault(c =>
            string.Equals(c.ProductSlug, productSlug, StringComparison.OrdinalIgnoreCase));
        return component is null ? null : await DetectInstallationAsync(component, ct).ConfigureAwait(false);
    }

    /// <summary>The component counts as installed only while its DLL is on disk.</summary>
    public Task<LocalInstallation?> DetectInstallationAsync(ComponentInfo component, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(component);
        // A blank DllPath or a file that is gone means not installed, so a stale components.json
        // entry is never reported.
        if (string.IsNullOrWhiteSpace(component.DllPath) || !File.Exists(component.DllPath))
        {
            return Task.FromResult<LocalInstallation?>(null);
        }

        // The install path is the DLL's folder; when the entry has no install time, the file's
        // creation time stands in.
        return Task.FromResult<LocalInstallation?>(new LocalInstallation
        {
            ProductSlug = component.ProductSlug,
            Version = component.Version,
            DistributionType = DistributionType.PluginDll,
            InstallPath = Path.GetDirectoryName(component.DllPath) ?? string.Empty,
            MainDllPath = component.DllPath,
            UpgradeCode = component.UpgradeCode,
            InstalledAt = component.InstalledAt ?? File.GetCreationTime(component.DllPath),
        });
    }
}
