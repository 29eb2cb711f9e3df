namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// Pure (no I/O, no ambient clock) offline-horizon arithmetic
/// — backs the Home tile's "works offline — Xd left" indicator.
///
/// Effective horizon = the EARLIER of (a) the offline validity token expiry
/// (<c>license_verifications.token_until</c> — the primary
/// offline-grant horizon) and (b) the signed payload's <c>cache_valid_until</c>
/// — the horizon the trial clock + licensed dates count against. If
/// either is missing the other stands; if both are null → null (the caller
/// renders the air-gap (4G) never-synced copy — no expiry yet).
///
/// All arithmetic is injected-UTC. Never reads the ambient machine clock.
/// Token/horizon values are UTC ISO-8601 → no local/UTC mix-up.
/// </summary>
public static class OfflineHorizon
{
    /// <summary>
    /// The effective offline horizon: the earlier of the persisted offline
    /// validity token expiry and the signed payload's <c>cache_valid_until</c>.
    /// Null when neither is known.
    /// </summary>
    public static DateTime? Effective(DateTime? offlineTokenUntil, string? signedPayload)
    {
        // A missing or unparsable payload yields null here, leaving the token expiry to stand
        // alone.
        var payloadUntil = SignedVerdictPayload.Parse(signedPayload)?.CacheValidUntil;

        // With no token expiry, the payload horizon is returned as is, null included.
        if (offlineTokenUntil is null)
        {
            return payloadUntil;
        }

        if (payloadUntil is null)
        {
            return offlineTokenUntil;
        }

        // On a tie the token expiry is returned; the value is the same either way.
        return offlineTokenUntil.Value <= payloadUntil.Value
            ? offlineTokenUntil
            : payloadUntil;
    }

    /// <summary>
    /// Whole days (floor) from <paramref name="now"/> to <paramref name="until"/>,
    /// clamped at 0 (a horizon in the past reads as 0 days left). Calls one hour
    /// apart do not each decrement by 1: a floor over a sub-day delta simply
    /// returns the same day count, and only drops once the remaining span falls
    /// below another whole day — so "0d left" shows for the final day before expiry.
    /// </summary>
    public static int DaysLeft(DateTime? until, DateTime now)
    {
        // Unknown horizon reads as 0 days, so the caller must check for null itself to tell
        // never-synced from expired.
        if (until is null)
        {
            return 0;
        }

        // Floor counts whole days only, e.g. 2.9 days gives 2 and 0.5 days gives 0; the clamp
        // turns any past horizon into 0.
        var days = (int)Math.Floor((until.Value - now).TotalDays);
        return days < 0 ? 0 : days;
    }
}
