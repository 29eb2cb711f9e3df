using System.IO;
using System.Text;
using Syberio.Commands.User.Pages;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Plugin;

namespace Syberio.Commands.User.Library;

/// <summary>
/// Relates THIS machine's AutoCAD installs to one INSTALLED product's installation context: the incompatibility warning AND the exact place the bundle lives on disk.
/// </summary>
public static class InstalledCompatibility
{
    /// <summary>
    /// Returns null when there is no host, no manifest entry, or no NotSupported verdict. Otherwise
    /// it names each NotSupported host, using the release code when the product name is blank.
    /// </summary>
    public static string? WarningFor(
        IReadOnlyList<ManifestEntryInfo> entries,
        IReadOnlyList<AutoCadHostInfo> hosts)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(hosts);

        if (hosts.Count == 0 || entries.Count == 0)
        {
            return null;
        }

        var unsupported = AutoCadCompatibilityAdvice
                          .EvaluateInstalledManifest(entries, hosts)
                          .Where(c => c.Verdict == AutoCadCompatibilityVerdict.NotSupported)
                          .Select(c =>
                              string.IsNullOrWhiteSpace(c.ProductName) ? c.ReleaseCode : c.ProductName)
                          .ToList();

        return unsupported.Count == 0
            ? null
            : LocalizationService.Instance.GetString("Library_IncompatibleWarning", string.Join(", ", unsupported));
    }

    /// <summary>
    /// BundlePath is passed through as given. WorksIn lists Supported hosts and stays null when none
    /// qualify.
    /// </summary>
    public static InstalledOnDisk Describe(
        string? bundlePath,
        IReadOnlyList<ManifestEntryInfo> entries,
        IReadOnlyList<AutoCadHostInfo> hosts)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(hosts);
        string? worksIn = null;
        if (hosts.Count > 0 && entries.Count > 0)
        {
            var names = AutoCadCompatibilityAdvice
                        .EvaluateInstalledManifest(entries, hosts)
                        .Where(c => c.Verdict == AutoCadCompatibilityVerdict.Supported)
                        .Select(c =>
                            string.IsNullOrWhiteSpace(c.ProductName) ? c.ReleaseCode : c.ProductName)
                        .ToList();
            worksIn = names.Count == 0 ? null : string.Join(", ", names);
        }

        return new InstalledOnDisk(
            WarningFor(entries, hosts),
            bundlePath,
            worksIn);
    }

    /// <summary>
    /// The Library page's per-row warning resolver: the <see cref="DetailsForWindow"/> resolution
    /// reduced to its compatibility warning.
    /// </summary>
    public static Func<InstalledProductViewModel, string?> ForWindow(
        PluginInstaller installer)
    {
        var resolve = DetailsForWindow(installer);
        return profile => resolve(profile)?.Warning;
    }

    /// <summary>
    /// The Library page's full per-row resolver: the compatibility warning AND the exact installed bundle
    /// folder, both sharing one memoised resolution per installation so neither re-reads the manifest
    /// per frame. The host list is read once, on the first row that needs it.
    /// </summary>
    public static Func<InstalledProductViewModel, InstalledOnDisk?> DetailsForWindow(
        PluginInstaller? installer)
    {
        if (installer is null)
        {
            // With no installer, every row resolves to null. Nothing is cached and nothing is
            // read.
            return static _ => null;
        }

        // The cache and host list are captured per resolver, so each call to DetailsForWindow
        // starts fresh. They are not locked and are meant for one thread.
        Dictionary<Guid, InstalledOnDisk?> cache = new();

        IReadOnlyList<AutoCadHostInfo>? hosts = null;

        return profile =>
        {
            // Rows with neither an upgrade code nor a slug are skipped and not cached, so they are
            // re-checked every time.
            if (!profile.UpgradeCode.HasValue && string.IsNullOrEmpty(profile.ProductSlug))
            {
                return null;
            }

            // Null results are cached too. A failed resolution is not retried for that
            // installation id.
            if (cache.TryGetValue(profile.InstallationId, out var memoised))
            {
                return memoised;
            }

            InstalledOnDisk? result = null;
            try
            {
                // Read only on the first uncached row. If this read throws, it is attempted again
                // on the next row.
                hosts ??= EnvironmentSnapshotCollector.ReadInstalledHosts();

                var bundle = installer.ResolveInstallationBundle(
                    profile.ProductSlug, profile.ProductId, profile.UpgradeCode, false);
                var worksIn = bundle.Path;
                if (worksIn is null)
                {
                    // When no folder is found, BundlePath holds a localized reason instead of a
                    // path, or null for an unlisted reason.
                    result = new InstalledOnDisk(null, FolderReason(bundle.Reason), null);
                }
                else
                {
                    var manifest = EnvironmentSnapshotCollector.ReadManifestEntries(worksIn);
                    // An unmeasured manifest still reports the folder, with warning and WorksIn
                    // left unknown.
                    result = manifest.IsMeasured
                        ? Describe(worksIn, manifest.Items, hosts)
                        : new InstalledOnDisk(null, worksIn, null);
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(
                    ex,
                    member: "Library.InstalledCompatibility.Describe");
                // A failure degrades the row to "unknown" rather than to an error state.
                result = null;
            }

            cache[profile.InstallationId] = result;
            return result;
        };
    }

    /// <summary>
    /// Only three reasons have text. Any other reason gives null.
    /// </summary>
    public static string? FolderReason(InstallationBundleReason reason) => reason switch
    {
        InstallationBundleReason.ProductFolderMissing => LocalizationService.Instance["Library_FolderMissing"],
        InstallationBundleReason.NoLayout             => LocalizationService.Instance["Library_NotInstalled"],
        InstallationBundleReason.FolderGone           => LocalizationService.Instance["Library_BundleGone"],
        _                                             => null,
    };
}

/// <summary>
/// One installed product's installation context: the compatibility warning plus the place it physically lives.
/// Nullable fields mean "unresolved" and degrade to "unknown", never to "failed".
/// </summary>
/// <param name="Warning">The incompatibility warning, or null when no host the product targets is NotSupported.</param>
/// <param name="BundlePath">The extensions folder holding the product's payload, or the reason it could not be resolved.</param>
/// <param name="WorksIn">The friendly names of the AutoCAD hosts the product works in; null when none or unknown.</param>
public sealed record InstalledOnDisk(string? Warning, string? BundlePath, string? WorksIn);
