using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Plugin;
using Xunit;

namespace IxveLor.Tests.Plugin;

/// <summary>The compatibility verdicts the Library's row warnings and the product card read.</summary>
public sealed class AutoCadCompatibilityAdviceTests
{
    private static AutoCadHostInfo Host(string release, string platform)
        => new() { ReleaseCode = release, ProductName = platform + " " + release, PlatformToken = platform };

    [Fact]
    public void Installed_manifest_is_supported_on_a_covered_host_unknown_on_a_declared_platform_without_its_own_build()
    {
        var entries = new List<ManifestEntryInfo>
        {
            new() { SeriesMin = "R24.0", SeriesMax = "R24.3", Platforms = ["AutoCAD"] },
            new() { SeriesMin = "R25.0", SeriesMax = "R25.1", Platforms = ["Map3D"] },
        };
        var verdicts = AutoCadCompatibilityAdvice.EvaluateInstalledManifest(entries,
            [Host("R24.1", "AutoCAD"), Host("R24.2", "Map3D"), Host("R25.0", "AutoCAD")]);

        Assert.Equal(
            [AutoCadCompatibilityVerdict.WillWork, AutoCadCompatibilityVerdict.Unknown, AutoCadCompatibilityVerdict.Unsupported],
            verdicts.Select(v => v.Verdict));
    }

    [Fact]
    public void Card_block_judges_each_host_by_its_series_band_and_a_block_without_claim_says_unknown()
    {
        var block = new AutoCadCompatibilityDto
        {
            State = "StudioOnly",
            Ranges = [new AutoCadSeriesRangeDto { Framework = "net48", SeriesMin = "R24.0", SeriesMax = "R24.3" }],
        };
        var all = AutoCadCompatibilityAdvice.EvaluateAll(block, [Host("R24.2", "AutoCAD"), Host("R25.0", "AutoCAD"), Host("R24.2", "Civil3D")]);

        Assert.Equal(
            [AutoCadCompatibilityVerdict.Supported, AutoCadCompatibilityVerdict.NotCompatible, AutoCadCompatibilityVerdict.NotCompatible],
            all.Select(v => v.Verdict));
        Assert.All(all, v => Assert.True(v.StudioClaimOnly));
        Assert.Equal(AutoCadCompatibilityVerdict.Unknown, AutoCadCompatibilityAdvice.Evaluate(null, "R24.2", "AutoCAD"));
    }
}
