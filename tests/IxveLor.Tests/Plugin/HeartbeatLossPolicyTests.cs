/*
 * Checks when heartbeat loss is reported: a break at the second silent beat and only if not
 * already reported, nothing more while still silent, and a recovery once a NotRegistered reply
 * follows a reported break.
 */
using IxveLor.AutoCAD.Plugin.Commands.Platform;
using Xunit;

namespace IxveLor.Tests.Plugin;

public class HeartbeatLossPolicyTests
{
    [Fact]
    public void A_break_is_reported_once_after_two_silent_beats_and_recovery_only_after_misses()
    {
        Assert.Equal(PanelLossAction.None, HeartbeatLossPolicy.Decide(PanelReply.NoAnswer, 1, false));
        Assert.Equal(PanelLossAction.ReportBreak, HeartbeatLossPolicy.Decide(PanelReply.NoAnswer, 2, false));
        Assert.Equal(PanelLossAction.None, HeartbeatLossPolicy.Decide(PanelReply.NoAnswer, 3, true));
        Assert.Equal(PanelLossAction.ReportRecovery, HeartbeatLossPolicy.Decide(PanelReply.NotRegistered, 3, true));
        Assert.Equal(PanelLossAction.None, HeartbeatLossPolicy.Decide(PanelReply.Ok, 0, false));
    }
}
