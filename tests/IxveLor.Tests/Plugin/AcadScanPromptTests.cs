/*
 * Tests how AcadScanPrompt decides whether to ask about the ProgramData scan, using three
 * products: one series with the setting on, one with no setting, and one older than the scan. Only
 * modern series without a setting are asked about. A FirstTime or NewVersion prompt is chosen by
 * whether the user has recorded a choice. Series refused by the user or passed in the third
 * argument drop out.
 */
using IxveLor.Infrastructure.Plugin;
using Xunit;

namespace IxveLor.Tests.Plugin;

public class AcadScanPromptTests
{
    private static readonly AcadProgramDataScan.Product[] Products =
    {
        new("R25.1", "ACAD-9101:409", "AutoCAD 2026"),
        new("R26.0", "ACAD-A101:409", "AutoCAD 2027"),
        new("R24.3", "ACAD-8101:409", "AutoCAD 2025"),
    };

    private static AcadScanUserChoiceReader.Reading Choice(AcadScanUserChoice choice, params string[] refused) => new(choice, refused);

    [Fact]
    public void Decide_AsksOnlyAboutModernSeriesWithoutSetting_AndLeavesRefusedOnesOut()
    {
        // R25.1 is set, R26.0 has no setting, R24.3 predates the scan.
        var scan = AcadProgramDataScan.From(Products, new[] { new AcadProgramDataScan.Target("R25.1", "ACAD-9101:409", true) });
        // Two of the three series count as modern; R24.3 does not.
        Assert.Equal(2, scan.ModernSeriesCount);
        Assert.Equal(AcadProgramDataScanState.Mixed, scan.State);

        var first = AcadScanPrompt.Decide(scan, Choice(AcadScanUserChoice.NotRecorded), Array.Empty<string>());
        Assert.Equal(AcadScanPromptKind.FirstTime, first.Kind);
        Assert.Equal(new[] { "R26.0" }, first.Series);

        var later = AcadScanPrompt.Decide(scan, Choice(AcadScanUserChoice.EnabledByUser), Array.Empty<string>());
        Assert.Equal(AcadScanPromptKind.NewVersion, later.Kind);
        // When asking is not allowed, a NewVersion prompt becomes a notification at startup.
        Assert.Equal(AcadScanStartupAction.Notify, AcadScanPrompt.StartupActionFor(later, mayAsk: false));

        // Refused series match regardless of case: r26.0 removes R26.0, and with it the only
        // candidate.
        Assert.Equal(AcadScanPromptKind.None, AcadScanPrompt.Decide(scan, Choice(AcadScanUserChoice.EnabledByUser, "r26.0"), Array.Empty<string>()).Kind);
        Assert.Equal(AcadScanPromptKind.None, AcadScanPrompt.Decide(scan, Choice(AcadScanUserChoice.NotRecorded), new[] { "R26.0" }).Kind);
    }

    [Fact]
    public void Recheck_OnlyForModernHostWhoseSeriesIsNotEnabled()
    {
        var scan = AcadProgramDataScan.From(Products, new[] { new AcadProgramDataScan.Target("R25.1", "ACAD-9101:409", true) });
        // A recheck is worthwhile only for the modern host whose series has no setting yet.
        Assert.False(AcadScanPrompt.IsRecheckWorthy("R25.1", scan));
        Assert.True(AcadScanPrompt.IsRecheckWorthy("R26.0", scan));
        Assert.False(AcadScanPrompt.IsRecheckWorthy("R24.3", scan));
    }
}
