using System;
using System.Linq;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// What the Manage-Your-Account dashboard's "Next charge" tile renders, resolved at the service seam
/// in one place: the tile never re-derives "which row is next". No subscriptions read, or a row with
/// no date or no amount → <see cref="NextChargeState.Unknown"/>; no subscription that will charge →
/// <see cref="NextChargeState.None"/> ("No charge scheduled"); otherwise
/// <see cref="NextChargeState.Known"/> with the chosen row's amount, currency and date.
/// </summary>
public static class NextCharge
{
    public sealed record Picture(
        NextChargeState State,
        decimal? Amount,
        string? Currency,
        DateTime? DateUtc,
        string? Name,
        bool? AutoChargeAllowed);

    /// <param name="subscriptions">Null when the account has no subscriptions read (no token, or the server refused).</param>
    public static Picture From(AccountSubscriptionsDto? subscriptions)
    {
        if (subscriptions is null)
        {
            return new Picture(NextChargeState.Unknown, null, null, null, null, null);
        }

        // A subscription that cancels at the end of its period will not charge again.
        var candidates = subscriptions.Items
            .Where(s => !string.Equals(s.State, "CancelsAtPeriodEnd", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // An empty Items list, or one where every subscription cancels at period end, means
        // nothing will charge.
        if (candidates.Count == 0)
        {
            return new Picture(NextChargeState.None, null, null, null, null, null);
        }

        // Deterministic pick when more than one subscription exists on the account:
        // earliest NextBillingDate wins, a non-null date beats a null ("no date") one (null sorts as
        // DateTime.MaxValue, i.e. last).
        var chosen = candidates
            .OrderBy(s => s.NextBillingDate ?? DateTime.MaxValue)
            .First();

        // Reaching here without a date means no candidate has one, since null dates sort last.
        // OrderBy is stable, so rows with the same date keep their Items order. A missing date or
        // amount gives Unknown rather than None.
        if (chosen.NextBillingDate is not { } dateUtc || chosen.NextChargeAmount is not { } rawAmount)
        {
            // Unknown still carries the chosen row's date, name and autopay flag, so the tile keeps
            // whatever partial details exist.
            return new Picture(NextChargeState.Unknown, null, null, chosen.NextBillingDate, chosen.Name, chosen.AutoChargeAllowed);
        }

        // Currency is passed through as stored and may be null even when the state is Known.
        return new Picture(NextChargeState.Known, rawAmount, chosen.Currency, dateUtc, chosen.Name, chosen.AutoChargeAllowed);
    }
}
