namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// Stateless, pure resolver for the Home-screen maintenance banner state.
/// Maps the cached license's
/// <c>Maintenance.PlanExpiresAt</c> (already repopulated from the last verified
/// response) and "now" to one of the banner states.
/// No I/O, no clock dependency beyond the injected parameter (testable).
///
/// "Near expiry" threshold: ≤60 days remaining (intentionally wide — see the
/// clinical-stable / long-window sibling-exemption in the install-base
/// report and the medical-domain-reviewer note).
/// </summary>
public static class MaintenanceCtaResolver
{
    /// <summary>Days remaining at/below which the banner shows the soft "near expiry" state.</summary>
    private const int NearExpiryThresholdDays = 60;

    /// <summary>
    /// Resolve the CTA state. <paramref name="maintenanceExpiresAt"/> is the
    /// authoritative <c>maintenance.plan_expires_at</c> (UTC) or <c>null</c> for
    /// a never-purchased trial. <paramref name="now"/> is injected (no ambient
    /// clock) for testability.
    /// </summary>
    public static MaintenanceCtaResult Resolve(DateTime? maintenanceExpiresAt, DateTime now)
    {
        // A null expiry means no plan was ever bought, so there is no day count to show.
        if (maintenanceExpiresAt is null)
        {
            return new MaintenanceCtaResult
            {
                State = MaintenanceCtaState.NeverPurchased,
                DaysRemaining = null,
            };
        }

        // Both values are expected in UTC; mixing a local now would shift the result by the
        // offset.
        var remaining = maintenanceExpiresAt.Value - now;

        // Zero seconds is not overdue: an expiry exactly equal to now falls through to the active
        // branch with 0 days remaining, which is near expiry.
        if (remaining.TotalSeconds < 0)
        {
            // Truncate (toward zero) rather than floor so a just-expired entitlement
            // (any sub-day overdue, e.g. 0.2 days past expiry) reads as 0 days —
            // "expired today" — not -1 / "1 day past expiry".
            var overdue = (int)remaining.TotalDays;
            // Overdue counts are 0 or negative, e.g. 0.2 days past gives 0 and 3.7 days past gives
            // -3.
            return new MaintenanceCtaResult
            {
                State = MaintenanceCtaState.Expired,
                DaysRemaining = overdue,
            };
        }

        // Ceiling so that "≤60 days remaining" is the natural reading for nearExpiry.
        var daysRemaining = (int)Math.Ceiling(remaining.TotalDays);

        // Ceiling pushes any partial day up, e.g. 60.1 days gives 61 and is far from expiry, while
        // 59.9 days gives 60 and is near expiry.
        return new MaintenanceCtaResult
        {
            State = daysRemaining <= NearExpiryThresholdDays
                ? MaintenanceCtaState.ActiveNearExpiry
                : MaintenanceCtaState.ActiveFarFromExpiry,
            DaysRemaining = daysRemaining,
        };
    }
}

/// <summary>
/// Result of <see cref="MaintenanceCtaResolver"/>: the CTA banner state and the
/// days remaining, or <c>null</c> days for never-purchased.
/// </summary>
public sealed class MaintenanceCtaResult
{
    /// <summary>
    /// Read together with DaysRemaining; only NeverPurchased pairs with a null day count.
    /// </summary>
    public MaintenanceCtaState State { get; init; }

    /// <summary>Days remaining. Non-negative (ceiled) for active states; 0 or negative (truncated) for expired. Null for never-purchased.</summary>
    public int? DaysRemaining { get; init; }
}
