/*
 * Checks two panel presence rules. A TimeoutException means the panel is not listening when it is
 * thrown bare, nested in aggregates, or as the direct inner exception of another exception, but
 * not two wrappers deep. Other exceptions and null do not count. A failed register is reported at
 * the third miss, and not again once it has been reported.
 */
using IxveLor.AutoCAD.Plugin.Commands.Platform;
using Xunit;

namespace IxveLor.Tests.Plugin;

public class PanelPresencePolicyTests
{
    [Fact]
    public void A_timeout_bare_nested_in_aggregates_or_wrapped_once_means_the_panel_is_not_listening()
    {
        Assert.True(PanelPresencePolicy.IsPanelNotListening(new TimeoutException()));
        Assert.True(PanelPresencePolicy.IsPanelNotListening(
            new AggregateException(new AggregateException(new TimeoutException()))));
        Assert.True(PanelPresencePolicy.IsPanelNotListening(new IOException("pipe", new TimeoutException())));
        Assert.False(PanelPresencePolicy.IsPanelNotListening(new IOException("pipe", new IOException("x", new TimeoutException()))));
        Assert.False(PanelPresencePolicy.IsPanelNotListening(new UnauthorizedAccessException()));
        Assert.False(PanelPresencePolicy.IsPanelNotListening(null));
    }

    [Fact]
    public void A_register_failure_is_reported_once_at_the_third_miss()
    {
        Assert.False(PanelPresencePolicy.ShouldReportRegisterFailure(2, false));
        Assert.True(PanelPresencePolicy.ShouldReportRegisterFailure(3, false));
        Assert.False(PanelPresencePolicy.ShouldReportRegisterFailure(4, true));
    }
}
