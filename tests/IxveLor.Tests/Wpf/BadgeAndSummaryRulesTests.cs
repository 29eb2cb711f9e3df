/*
 * Tests cover small display rules: the notification badge built from several counts, the title and
 * restart flow of a batch update summary, KYC stages and autopay state read from wire values, and
 * days left on a licence.
 */
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.ViewModels;
using Xunit;

namespace IxveLor.Tests.Wpf;

public class BadgeAndSummaryRulesTests
{
    [Fact]
    public void Notification_badge_is_unknown_if_any_part_is_unknown_hidden_at_zero_and_capped_at_99()
    {
        // Each part is a (known, count) pair. One unknown part makes the whole badge unknown,
        // shown as "?" on the default background.
        var unknown = NotificationBadgeOutcome.From((true, 3), (false, 5));
        Assert.Equal(NotificationBadgeState.Unknown, unknown.State);
        Assert.Equal("?", unknown.BadgeText);
        Assert.Equal("BadgeDefaultBg", unknown.BackgroundResourceKey);

        var zero = NotificationBadgeOutcome.From((true, 0), (true, 0));
        Assert.Equal(NotificationBadgeState.KnownZero, zero.State);
        Assert.False(zero.IsVisible);
        Assert.False(zero.IsNonzero);

        // 60 plus 45 is 105, which is over 99, so the text is capped at "99+".
        var many = NotificationBadgeOutcome.From((true, 60), (true, 45));
        Assert.True(many.IsNonzero);
        Assert.Equal("99+", many.BadgeText);
        Assert.Equal("ErrorText", many.ForegroundResourceKey);
        // With no parts at all, the badge is unknown rather than zero.
        Assert.Equal(NotificationBadgeState.Unknown, NotificationBadgeOutcome.From().State);
    }

    [Fact]
    public void Batch_update_summary_title_and_restart_flow()
    {
        // A nonzero first argument gives Completed. A zero first with a nonzero second gives
        // NotCompleted, and both zero gives NotNeeded.
        Assert.Equal(UpdateSummaryText.OutcomeTitle.Completed, UpdateSummaryText.ChooseTitle(1, 5));
        Assert.Equal(UpdateSummaryText.OutcomeTitle.NotCompleted, UpdateSummaryText.ChooseTitle(0, 2));
        Assert.Equal(UpdateSummaryText.OutcomeTitle.NotNeeded, UpdateSummaryText.ChooseTitle(0, 0));

        // Without MSI updates only the summary shows. With them, a zero second argument goes
        // straight to restart, while a nonzero one shows the summary first.
        Assert.Equal(BatchUpdateSummaryFlow.SummaryOnly, BatchUpdateSummaryFlowRule.Decide(2, 0, hasMsiUpdates: false));
        Assert.Equal(BatchUpdateSummaryFlow.RestartOnly, BatchUpdateSummaryFlowRule.Decide(2, 0, hasMsiUpdates: true));
        Assert.Equal(BatchUpdateSummaryFlow.SummaryThenRestart, BatchUpdateSummaryFlowRule.Decide(2, 1, hasMsiUpdates: true));
    }

    [Fact]
    public void Kyc_stage_and_autopay_state_come_from_the_wire_values()
    {
        // Stage names match case-sensitively: "PENDING" maps, but "pending" is Unknown.
        Assert.Equal(KycStage.Pending, KycSteps.StageOf("PENDING"));
        Assert.Equal(KycStage.Unknown, KycSteps.StageOf("pending"));
        Assert.True(KycVerification.SubmitVisible(true, KycSteps.StageOf("REJECTED")));
        Assert.False(KycVerification.SubmitVisible(true, KycStage.Approved));

        // A null autopay flag is Unknown rather than off, and only an explicit false gives
        // NotAllowed.
        Assert.Equal(AutopayState.Unknown, AutopayDisplay.From(null));
        Assert.Equal(AutopayState.NotAllowed, AutopayDisplay.From(false));
    }

    [Fact]
    public void License_days_round_a_part_day_up_and_stop_at_zero()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        // 2.1 days rounds up to 3, an hour past expiry gives 0, and no date gives null.
        Assert.Equal(3, LicenseDays.Until(now.AddDays(2.1), now));
        Assert.Equal(0, LicenseDays.Until(now.AddHours(-1), now));
        Assert.Null(LicenseDays.Until(null, now));
        Assert.Equal(1, LicenseTermView.DaysLeft(now.AddMinutes(1), now));
    }
}
