/*
 * Exercises BundleScanner over a temporary folder of three bundles, each holding one empty DLL and
 * a manifest that declares an AutoCAD series range, with the current series fixed at R24.3 and the
 * platform at AutoCAD. The own bundle is listed first and refuses autoload changes. Disabling
 * another bundle renames its manifest with a .disabled suffix, and enabling restores it. Loading
 * sends a NETLOAD command to the active document only when the component's range covers R24.3.
 * Each lookup rescans the folder, so assertions see what is on disk.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using IxveLor.AutoCAD.Plugin.BundleManagement;
using Xunit;

namespace IxveLor.Tests.Plugin;

/// <summary>
/// The bundle manager's scanner (net8 edition, plain target) over a folder of bundles made here, in the AutoCAD
/// stand-in's R24.3: the own bundle, a third-party bundle for R24–R25 and one whose only component ends at R20.
/// </summary>
public sealed class BundleScannerTests : IDisposable
{
    /// <summary>
    /// A short random suffix keeps each instance's folder apart; Dispose removes it.
    /// </summary>
    private readonly string _root = Path.Combine(TestDataDirectory.Root, "bundles-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly BundleScanner _scanner;

    public BundleScannerTests()
    {
        // Ranges R24.0–R26.0 and R24.0–R25.0 include R24.3, while R19.0–R20.0 does not, which the
        // load test relies on.
        MakeBundle("ggplatform.bundle", "IxveLor", "IxveLor.AutoCAD.Plugin.dll", "R24.0", "R26.0");
        MakeBundle("Other.bundle", "Someone", "Other.Tools.dll", "R24.0", "R25.0");
        MakeBundle("Old.bundle", "Someone", "Old.Tools.dll", "R19.0", "R20.0");
        // The overrides fix the series and platform that the compatibility checks compare against.
        _scanner = new BundleScanner(scanDirectory: _root, currentSeriesOverride: "R24.3", currentPlatformOverride: "AutoCAD");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private void MakeBundle(string folder, string company, string dll, string seriesMin, string seriesMax)
    {
        // Creates the bundle folder and its Contents subfolder in one call, then takes the bundle
        // path from the parent.
        var dir = Directory.CreateDirectory(Path.Combine(_root, folder, "Contents")).Parent!.FullName;
        File.WriteAllText(Path.Combine(dir, "Contents", dll), "");
        File.WriteAllText(Path.Combine(dir, "PackageContents.xml"), $"""
            <ApplicationPackage Name="{Path.GetFileNameWithoutExtension(folder)}" AppVersion="1.0">
              <CompanyDetails Name="{company}" />
              <Components>
                <RuntimeRequirements Platform="AutoCAD" SeriesMin="{seriesMin}" SeriesMax="{seriesMax}" />
                <ComponentEntry AppName="{folder}" ModuleName="./Contents/{dll}" AppType=".Net" LoadOnAutoCADStartup="True" />
              </Components>
            </ApplicationPackage>
            """);
    }

    /// <summary>
    /// Rescans on every call, so the result reflects the current files rather than an earlier scan.
    /// </summary>
    private async Task<BundleInfo> Find(string folder) =>
        (await _scanner.ScanAsync()).Bundles.Single(b => b.BundleFolderName == folder);

    [Fact]
    public async Task Scan_lists_the_own_bundle_first_and_protects_it_while_others_switch_autoload_off_and_on()
    {
        var scan = await _scanner.ScanAsync();
        // The own bundle comes first, followed by the others in folder-name order.
        Assert.Equal(["ggplatform.bundle", "Old.bundle", "Other.bundle"], scan.Bundles.Select(b => b.BundleFolderName));
        var own = scan.Bundles[0];
        Assert.True(own.IsSelfBundle && own.IsIxvelorPlugin);

        // Disabling the own bundle throws, and a fresh scan shows its autoload still on.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _scanner.DisableAutoloadAsync(own));
        Assert.True((await Find("ggplatform.bundle")).IsAutoloadEnabled);

        var off = await _scanner.DisableAutoloadAsync(await Find("Other.bundle"));
        Assert.False(off.IsAutoloadEnabled);
        // The disabled manifest is kept under the .disabled suffix, and enabling brings it back
        // under its normal name.
        Assert.True(File.Exists(Path.Combine(off.BundlePath, "PackageContents.xml.disabled")));
        Assert.False((await Find("Other.bundle")).IsAutoloadEnabled);

        var on = await _scanner.EnableAutoloadAsync(off);
        Assert.True(on.IsAutoloadEnabled && on.HasValidManifest);
        Assert.True(File.Exists(Path.Combine(on.BundlePath, "PackageContents.xml")));
    }

    [Fact]
    public async Task A_bundle_holding_both_manifests_can_still_be_switched_off()
    {
        var dir = Path.Combine(_root, "Other.bundle");
        // The copy leaves both the active and the disabled manifest in the folder, and disabling
        // must still succeed in that state.
        File.Copy(Path.Combine(dir, "PackageContents.xml"), Path.Combine(dir, "PackageContents.xml.disabled"));

        var off = await _scanner.DisableAutoloadAsync(await Find("Other.bundle"));

        Assert.False(off.IsAutoloadEnabled);
    }

    [Fact]
    public async Task Load_sends_netload_only_for_a_bundle_with_a_compatible_component()
    {
        var old = await Find("Old.bundle");
        Assert.False(old.Components.Single().IsCompatibleWithCurrentAutoCAD);
        var refused = await _scanner.LoadBundleAsync(old);
        Assert.False(refused.IsSuccess);
        Assert.NotNull(refused.ErrorMessage);

        var other = await Find("Other.bundle");
        // Counts the strings already sent, so only the one produced by this load is checked.
        var sentBefore = Application.DocumentManager.MdiActiveDocument.SentStrings.Count;
        var loaded = await _scanner.LoadBundleAsync(other);
        Assert.True(loaded.IsSuccess && loaded.RequiresRestartForFullInit);
        Assert.Equal(other.Components.Single().ResolvedDllPath, loaded.LoadedDllPath);
        var sent = Application.DocumentManager.MdiActiveDocument.SentStrings.Skip(sentBefore).Single();
        // Backslashes in the path are doubled inside the command string, and the command ends with
        // a newline.
        Assert.Equal($"(command \"NETLOAD\" \"{loaded.LoadedDllPath!.Replace("\\", "\\\\")}\")\n", sent);
    }
}
