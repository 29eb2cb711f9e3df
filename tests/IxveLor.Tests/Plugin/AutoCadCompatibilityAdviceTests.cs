/*
 * Checks per-host verdicts against a declared block of series ranges. A host inside the range on
 * the declared platform is Supported. One outside the range or on another platform is
 * NotSupported. An unreadable release code gives Unknown, and so does a null block.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Plugin;
using Xunit;

namespace IxveLor.Tests.Plugin;

public class AutoCadCompatibilityAdviceTests
{
    private static AutoCadHostInfo Host(string release, string platform = "AutoCAD") => new() { ReleaseCode = release, ProductName = release, PlatformToken = platform };

    [Fact]
    public void EachHost_IsJudgedByTheDeclaredSeriesAndPlatforms_AndANoClaimBlockIsUnknown()
    {
        var block = new AutoCadCompatibilityDto
        {
            State = "studioonly",
            Ranges = new() { new AutoCadSeriesRangeDto { Framework = "net48", SeriesMin = "R24.0", SeriesMax = "R24.3" } },
        };
        var hosts = new[] { Host("R24.3"), Host("R25.0"), Host("R24.1", "Civil3D"), Host("R?") };

        var verdicts = AutoCadCompatibilityAdvice.EvaluateAll(block, hosts);

        Assert.Equal(
            new[] { AutoCadCompatibilityVerdict.Supported, AutoCadCompatibilityVerdict.NotSupported, AutoCadCompatibilityVerdict.NotSupported, AutoCadCompatibilityVerdict.Unknown },
            verdicts.Select(v => v.Verdict));
        // The block's studioonly state flags the supported verdict as resting only on a studio
        // claim.
        Assert.True(verdicts[0].StudioClaimOnly);
        Assert.Equal(AutoCadCompatibilityVerdict.Unknown, AutoCadCompatibilityAdvice.Evaluate(null, "R24.1", "AutoCAD"));
    }
}
