using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Plugin;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// The four environment readings a snapshot is built from. A value, not globals, so a unit test
/// can inject its own sources.
/// </summary>
public sealed class EnvironmentSnapshotSources
{
    /// <summary>Reads the AutoCAD host inventory.</summary>
    private readonly Func<List<AutoCadHostInfo>> readHosts;
    /// <summary>The candidate bundle-marker roots (HKLM, PROGRAMDATA, APPDATA).</summary>
    private readonly IReadOnlyList<BundleRoot> bundleRoots;
    /// <summary>The plugin's own log-folder path.</summary>
    private readonly string logDirectory;
    /// <summary>Reads "now" (UTC), used only to stamp the snapshot's capture time.</summary>
    private readonly Func<DateTime> utcNow;

    /// <summary>Creates the sources from the given readings.</summary>
    public EnvironmentSnapshotSources(Func<List<AutoCadHostInfo>> readHosts, IReadOnlyList<BundleRoot> bundleRoots, string logDirectory, Func<DateTime> utcNow)
    {
        // All four readings are required; a null fails here rather than on first use in a
        // snapshot.
        ArgumentNullException.ThrowIfNull(readHosts);
        ArgumentNullException.ThrowIfNull(bundleRoots);
        ArgumentNullException.ThrowIfNull(logDirectory);
        ArgumentNullException.ThrowIfNull(utcNow);
        this.readHosts = readHosts;
        this.bundleRoots = bundleRoots;
        this.logDirectory = logDirectory;
        this.utcNow = utcNow;
    }

    /// <summary>Reads the AutoCAD host inventory.</summary>
    public Func<List<AutoCadHostInfo>> ReadHosts
    {
        // Returns the delegate itself, not a reading, so each caller decides when the host
        // inventory is read.
        get { return this.readHosts; }
    }

    /// <summary>Reads the candidate bundle-marker roots.</summary>
    public IReadOnlyList<BundleRoot> BundleRoots
    {
        get { return this.bundleRoots; }
    }

    /// <summary>Reads the plugin's own log-folder path.</summary>
    public string LogDirectory
    {
        get { return this.logDirectory; }
    }

    /// <summary>Reads "now" (UTC), used only to stamp the snapshot's capture time.</summary>
    public Func<DateTime> UtcNow
    {
        // A delegate rather than a stored time, so every snapshot built from one instance gets its
        // own capture time.
        get { return this.utcNow; }
    }

    /// <summary>The genuine, production environment readings.</summary>
    public static EnvironmentSnapshotSources Default()
    {
        // The three roots are listed in a fixed order and each carries its location label, so a
        // snapshot can report which root a marker was found under.
        return new EnvironmentSnapshotSources(EnvironmentSnapshotCollector.ReadInstalledHostsCore, [
            new BundleRoot(
                Strings.IxveLor_Infrastructure_Diagnostics_EnvironmentSnapshotSources_000,
                AutodeskBundlePaths.PlatformRoot),
            new BundleRoot(
                Strings.IxveLor_Infrastructure_Diagnostics_EnvironmentSnapshotSources_001,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Strings.IxveLor_Infrastructure_Plugin_AutodeskBundlePaths_000, AutodeskBundlePaths.BundleName)),
            new BundleRoot(
                Strings.IxveLor_Infrastructure_Diagnostics_EnvironmentSnapshotSources_002,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.IxveLor_Infrastructure_Plugin_AutodeskBundlePaths_000, AutodeskBundlePaths.BundleName)),
        ], IxveLor.Infrastructure.Logging.LogDirectory.Application, () => DateTime.UtcNow);
    }
}
