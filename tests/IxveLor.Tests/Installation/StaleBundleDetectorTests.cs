/*
 * Checks StaleBundleDetector.Find over two roots of test bundles, each a folder with a minimal
 * PackageContents.xml that carries a version and, optionally, a ProductSlug. A copy of a recorded
 * product outside its recorded path is reported, and a bundle whose slug no record names is
 * reported only when an unknown key was seen recently. Nothing is reported when the state is
 * unknown, or when the recorded copy is gone.
 */
using IxveLor.Infrastructure.Installation;
using Xunit;

namespace IxveLor.Tests.Installation;

public sealed class StaleBundleDetectorTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ixvelor-stale-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    private string Bundle(string root, string folder, string? slug)
    {
        var dir = Path.Combine(_root, root, folder);
        Directory.CreateDirectory(dir);
        // A null slug leaves the attribute out; such a bundle never appears in the results.
        var slugAttribute = slug is null ? string.Empty : $" ProductSlug=\"{slug}\"";
        File.WriteAllText(Path.Combine(dir, "PackageContents.xml"),
            $"<ApplicationPackage Name=\"{folder}\" AppVersion=\"1.2\"{slugAttribute}/>");
        return dir;
    }

    [Fact]
    public void Home_finds_our_copies_off_the_recorded_path_and_off_panel_bundles_only_after_an_unknown_key()
    {
        var kept = Bundle("ProgramData", "Demo.bundle", "Demo");
        var copy = Bundle("AppData", "Demo.bundle", "Demo");
        var offPanel = Bundle("AppData", "Other.bundle", "Other");
        Bundle("AppData", "Foreign.bundle", null);
        // The platform bundle's path is passed to Find separately, and it is not reported even
        // though it sits in a scanned root.
        var platform = Bundle("AppData", "ggplatform.bundle", "Platform");
        var roots = new[] { Path.Combine(_root, "ProgramData"), Path.Combine(_root, "AppData") };
        var records = new[] { new InstalledProductRecord { Slug = "Demo", InstallPath = kept } };

        var found = StaleBundleDetector.Find(roots, platform, records, stateKnown: true, unknownKeySeenRecently: false);
        var info = Assert.Single(found);
        // DisplayName is the folder name and Version comes from AppVersion.
        Assert.Equal((copy, StaleBundleKind.ProductCopy, "Demo.bundle", "1.2"), (info.BundlePath, info.Kind, info.DisplayName, info.Version));

        found = StaleBundleDetector.Find(roots, platform, records, stateKnown: true, unknownKeySeenRecently: true);
        Assert.Equal(new[] { (copy, StaleBundleKind.ProductCopy), (offPanel, StaleBundleKind.OffPanelCopy) },
            found.Select(b => (b.BundlePath, b.Kind)).OrderBy(b => b.Kind));

        // Without the state there is no telling which copy is the panel's; with the recorded copy gone the other may be the only one.
        Assert.Empty(StaleBundleDetector.Find(roots, platform, records, stateKnown: false, unknownKeySeenRecently: true));
        Directory.Delete(kept, true);
        Assert.Empty(StaleBundleDetector.Find(roots, platform, records, stateKnown: true, unknownKeySeenRecently: false));
    }
}
