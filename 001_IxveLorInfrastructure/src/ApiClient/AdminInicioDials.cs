using System.Globalization;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>One display-ready tile of the admin inicio "Situation" strip.</summary>
public sealed record AdminQueueDial(string Label, string Value, string? Caption);

/// <summary>
/// Composition for the admin inicio "Situation" strip: today's revenue (with today's purchases as caption),
/// the active licences, errors in the last 24 hours, and renewals (with refusals as caption).
/// Pure: four already-fetched domains + the localizer in, four display-ready tiles out.
/// A domain that could not be loaded is composed in as an em dash (—), never a scary 0;
/// errors-24h composes through the same wording as Monitoring.
/// </summary>
public static class AdminQueueDials
{
    /// <summary>The em dash shown for a tile whose domain was unavailable.</summary>
    public const string Nothing = "—";

    public static IReadOnlyList<AdminQueueDial> Compose(
        AdminDashboardToday? today,
        int? activeLicenses,
        SystemStatus? status,
        RenewalSummary? renewals,
        Func<string, string> loc)
    {
        // Every domain may be null, but the localizer is required.
        ArgumentNullException.ThrowIfNull(loc);

        var currency = today is null ? Nothing : string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_MoneyFmt"), MoneyText.Number(today.Revenue, CultureInfo.CurrentCulture));
        // The purchases caption is null, not an em dash, when today is unavailable, so the tile
        // shows no caption line.
        var purchases = today is null ? null : string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_PurchasesSubFmt"), today.Purchases);

        var errors = status is null ? null : ErrorsTile.Compose(status, loc);
        // With no status, the tile falls back to the fixed errors-24h label; otherwise ErrorsTile
        // picks the label key.
        var errorsLabel = errors is null ? loc("Admin_Errors24h") : loc(errors.LabelKey);
        var errorsValue = errors?.Headline ?? Nothing;
        var errorsCaption = errors?.ParticipantsLine;

        var renewed = renewals is null ? Nothing : renewals.Renewed.ToString(CultureInfo.CurrentCulture);
        // A refusals caption appears only when at least one renewal was refused; zero refusals
        // leave no caption.
        var refused = renewals is { Refused: > 0 } ? string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_RenewalsRefusedFmt"), renewals.Refused) : null;

        // The tile order is fixed: revenue, active licences, errors, renewals. The view relies on
        // always getting exactly four tiles.
        return new[]
        {
            new AdminQueueDial(loc("AdminQueue_TodayRevenue"), currency, purchases),
            new AdminQueueDial(loc("AdminQueue_TodayActiveLicenses"), activeLicenses?.ToString(CultureInfo.CurrentCulture) ?? Nothing, Caption: null),
            new AdminQueueDial(errorsLabel, errorsValue, errorsCaption),
            new AdminQueueDial(loc("Monitoring_RenewalsTitle"), renewed, refused),
        };
    }
}
