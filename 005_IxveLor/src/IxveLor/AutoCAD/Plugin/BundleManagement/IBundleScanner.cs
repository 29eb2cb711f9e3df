/*
 * Declares the contract for scanning bundles, switching a bundle's autoload on or off, loading a
 * bundle, and checking whether an assembly is loaded; every member except the load check is
 * asynchronous and cancellable.
 */
#nullable enable

using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.AutoCAD.Plugin.BundleManagement;

public interface IBundleScanner
{
    Task<BundleScanResult> ScanAsync(CancellationToken ct = default);
    Task<BundleInfo> EnableAutoloadAsync(BundleInfo bundle, CancellationToken ct = default);
    Task<BundleInfo> DisableAutoloadAsync(BundleInfo bundle, CancellationToken ct = default);
    Task<BundleLoadResult> LoadBundleAsync(BundleInfo bundle, CancellationToken ct = default);
    /// <summary>
    /// This is the only synchronous member, and it accepts either an assembly name or a file path
    /// in the same string.
    /// </summary>
    bool IsAssemblyLoaded(string assemblyNameOrPath);
}
