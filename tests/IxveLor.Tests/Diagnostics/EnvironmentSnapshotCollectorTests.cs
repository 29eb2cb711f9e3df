/*
 * Builds a fake plugin folder holding one bundle manifest and feeds the collector a fixed list of
 * installed hosts. It then checks that the snapshot finds the bundle as ours, reads its version,
 * and matches the installed hosts against the declared series range. Hosts outside that range are
 * listed as uncovered, and the snapshot is written beside the logs.
 */
using IxveLor.Infrastructure.Diagnostics;
using Xunit;

namespace IxveLor.Tests.Diagnostics;

public sealed class EnvironmentSnapshotCollectorTests
{
    [Fact]
    public void The_snapshot_names_the_installed_hosts_our_bundle_does_not_cover_and_is_written_beside_the_logs()
    {
        // A fresh directory for each run keeps earlier runs from adding bundles.
        var root = Path.Combine(TestDataDirectory.Root, "snapshot-" + Guid.NewGuid().ToString("N"));
        var bundle = Directory.CreateDirectory(Path.Combine(root, "Plugins", ManifestDerivedHosts.BundleIdPrefix + ".bundle")).FullName;
        // The manifest declares R24.0 to R24.3, so R24.1 falls inside the range and R25.0 outside
        // it.
        File.WriteAllText(Path.Combine(bundle, "PackageContents.xml"), """
            <ApplicationPackage AppVersion="3.1.0">
              <Components><RuntimeRequirements OS="Win64" Platform="PCWIN" SeriesMin="R24.0" SeriesMax="R24.3" /></Components>
            </ApplicationPackage>
            """);
        var hosts = new List<AutoCadHostInfo>
        {
            new() { ReleaseCode = "R24.1", ProductName = "AutoCAD 2022", PlatformToken = "PCWIN" },
            new() { ReleaseCode = "R25.0", ProductName = "AutoCAD 2025", PlatformToken = "PCWIN" },
        };
        var collector = new EnvironmentSnapshotCollector(new EnvironmentSnapshotSources(
            () => hosts, [new BundleRoot("test", Path.Combine(root, "Plugins"))], Path.Combine(root, "Logs"), () => DateTime.UtcNow));

        var snapshot = collector.Collect();

        var found = Assert.Single(snapshot.Bundles.Items);
        Assert.True(found.IsOurs && found.ManifestPresent);
        Assert.Equal("3.1.0", found.AppVersion);
        Assert.Equal(["R24.1"], Assert.Single(found.Entries.Items).MatchesInstalledHosts.Items);
        Assert.Equal(["R25.0"], snapshot.HostsNotCoveredByOurBundle.Items);

        var written = collector.WriteBesideLogs(snapshot);
        // The written file uses the camelCase property name.
        Assert.Contains("\"hostsNotCoveredByOurBundle\"", File.ReadAllText(written!));
    }
}
