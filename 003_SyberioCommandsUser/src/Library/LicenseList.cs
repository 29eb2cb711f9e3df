/*
 * Turns license records from the API into card view models and arranges them for the library page.
 * MapToCard builds each card from a DTO, a ready-made offline line from OfflineLineFor and a
 * device line from MachinesLine. GroupByProduct groups those cards by product ID, FilterGroups
 * applies a filter string inside each group and drops groups left empty, and Totals counts cards
 * across groups. Labels come from the localization service, so the text follows its current
 * strings.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.ViewModels;
using Syberio.Commands.User.Pages;

namespace Syberio.Commands.User.Library;

public static class LicenseList
{
    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>The licence filter that leaves the list unfiltered.</summary>
    public const string AllFilter = "all";

    /// <summary>
    /// Returns an empty string when OfflineHorizon.Effective yields no horizon. Otherwise it joins
    /// the days-left window and the last-confirmed time with a separator.
    /// </summary>
    public static string OfflineLineFor(AccountScopedLicenseCache? cache, Guid licenseId)
    {
        // With a null cache the lease is null, and both lease values are then passed on as null.
        var leased = cache?.GetCachedLease(licenseId);
        var horizon = OfflineHorizon.Effective(
            leased?.OfflineModeExpiresAt, leased?.SignedPayload);

        if (horizon is null) return string.Empty;

        var daysLeft = OfflineHorizon.DaysLeft(horizon, DateTime.UtcNow);
        // The format key is the base key plus a plural suffix chosen from daysLeft, so the day
        // count can select its own grammatical form. The placeholders are the until-date and then
        // the count.
        var window = string.Format(LocalizationService.Instance[WhatsNewStrings.OfflineDaysFmt + PluralForms.Suffix(daysLeft)], DevicesPicture.UntilDate(horizon.Value), daysLeft);

        var confirmedAt = LicenseCardDisplay.ConfirmedAt(leased?.SignedAt, leased?.CachedAt);
        // When no confirmation time can be derived, a fixed "confirmed now" string replaces the
        // formatted local time.
        var confirmed = confirmedAt.HasValue
            ? string.Format(LocalizationService.Instance[WhatsNewStrings.OfflineConfirmedFmt], confirmedAt.Value.ToLocalTime().ToString(WhatsNewStrings.VersionDateFmt))
            : LocalizationService.Instance[WhatsNewStrings.OfflineConfirmedNow];

        return string.Concat(window, WhatsNewStrings.OfflineLineSeparator, confirmed);
    }
    /// <summary>
    /// Every term, trial and maintenance figure comes from LicenseTermView with the same now and
    /// storedSavedAtUtc, so all parts of one card are judged against one instant.
    /// </summary>
    public static LicenseCardViewModel MapToCard(UserLicenseDto l, string offlineText, Guid? thisMachineId = null, DateTime? storedSavedAtUtc = null)
    {
        // The clock is read once so that the term, trial and maintenance checks cannot straddle a
        // boundary between calls.
        var now = DateTime.UtcNow;
        var term = LicenseTermView.OfLicense(l.IsExpired, l.DaysRemaining, l.ExpiresAt, l.IsTrial, l.TrialExpiresAt, storedSavedAtUtc, now);
        var trialDays = LicenseTermView.OwnTermDays(l.TrialDaysRemaining, l.TrialExpiresAt, storedSavedAtUtc, now);
        var maintDays = LicenseTermView.OwnTermDays(l.MaintenanceDaysRemaining, l.MaintenanceExpiresAt, storedSavedAtUtc, now);
        var isTrial = LicenseTermView.StillActive(l.IsTrial, l.TrialExpiresAt, storedSavedAtUtc, now);
        var isMaintenance = LicenseTermView.StillActive(l.IsMaintenanceActive, l.MaintenanceExpiresAt, storedSavedAtUtc, now);

        var status = LicenseCardDisplay.GetEffectiveStatus(l.EffectiveStatus, l.Status);
        // A term that has expired while the status still reads "active" in any letter case is
        // shown as "expired". For example, "Active" with term.IsExpired true becomes "expired",
        // and any other status is kept.
        if (term.IsExpired && string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
            status = "expired";
        // Only the localization key is used, and the first element of the tuple is discarded.
        var (_, labelKey) = LicenseCardDisplay.GetStatusDisplay(status, isTrial);
        var statusText = Loc[labelKey];
        var isInactive = LicenseCardDisplay.IsInactive(status, term.IsExpired);

        string? maintenanceText = null;
        // Only subscription billing gets a maintenance line, either "active until" with the
        // maintenance expiry date or "expired". A null expiry formats as an empty date.
        if (string.Equals(l.BillingModel, "subscription", StringComparison.OrdinalIgnoreCase))
            maintenanceText = isMaintenance
                ? string.Format(Loc[WhatsNewStrings.MaintenanceActiveUntilFmt], l.MaintenanceExpiresAt?.ToString(WhatsNewStrings.FullDateFmt))
                : Loc[WhatsNewStrings.MaintenanceExpired];

        string? versionText = null;
        // For subscriptions, a locked version takes precedence. Without one, "no downloads yet"
        // appears only while maintenance is active, and otherwise there is no line.
        if (string.Equals(l.BillingModel, "subscription", StringComparison.OrdinalIgnoreCase))
            versionText = l.VersionLockedAt != null
                ? string.Format(Loc[WhatsNewStrings.VersionLockedOnFmt], l.VersionLockedAt)
                : isMaintenance ? Loc[WhatsNewStrings.NoVersionDownloadsYet] : null;

        // Trial text needs both a still-active trial and a known day count. The pattern binds that
        // count to td for the plural-suffixed key.
        var trialText = isTrial && trialDays is { } td
            ? Loc.GetString(WhatsNewStrings.TrialLeftDaysFmt + PluralForms.Suffix(td), td)
            : null;

        // An expiry date line appears only for "maintenance" billing that has an ExpiresAt value.
        var expiresText = string.Equals(l.BillingModel, "maintenance", StringComparison.OrdinalIgnoreCase) && l.ExpiresAt.HasValue
            ? string.Format(Loc[WhatsNewStrings.ValidUntilFmt], SubscriptionDates.MoscowDate(l.ExpiresAt.Value))
            : null;

        // Raw DTO fields are copied next to the derived ones. Status holds the possibly overridden
        // value, and inactive cards are drawn at 0.7 opacity.
        return new LicenseCardViewModel
        {
            LicenseId = l.LicenseId,
            ProductId = l.ProductId,
            ProductName = l.ProductName,
            PlanTier = l.PlanTier,
            BillingModel = l.BillingModel,
            Status = status,
            MaxSeats = l.MaxSeats,
            UsedMachines = l.UsedMachines,
            CreatedAt = l.CreatedAt,
            ExpiresAt = l.ExpiresAt,
            DaysRemaining = term.DaysRemaining,
            IsExpired = term.IsExpired,
            IsInactive = isInactive,
            IsTrial = isTrial,
            TrialDaysRemaining = trialDays,
            TrialExpiresAt = l.TrialExpiresAt,
            IsMaintenanceActive = isMaintenance,
            MaintenanceExpiresAt = l.MaintenanceExpiresAt,
            MaintenanceDaysRemaining = maintDays,
            VersionLockedAt = l.VersionLockedAt,
            SeatsText = string.Format(Loc[WhatsNewStrings.SeatsUsedOfFmt], l.UsedMachines, l.MaxSeats),
            StatusText = statusText,
            MaintenanceText = maintenanceText,
            OfflineText = offlineText,
            VersionText = versionText,
            TrialText = trialText,
            ExpiresText = expiresText,
            IconUrl = l.ProductIconUrl,
            MachinesText = MachinesLine(l.AssignedMachines, thisMachineId),
            CardOpacity = isInactive ? 0.7 : 1.0,
        };
    }

    /// <summary>
    /// A null list counts as empty, and entries without a MachineId or with a blank name are
    /// skipped. For example, A (id 1), B (no id) and C (id 2, this machine) give the joined list
    /// "A" and the this-machine format of "C". The result is empty when no names remain.
    /// </summary>
    public static string MachinesLine(IReadOnlyList<AssignedMachineDto> machines, Guid? thisMachineId)
    {
        var names = (machines ?? Array.Empty<AssignedMachineDto>())
            .Where(e => e.MachineId.HasValue && !string.IsNullOrWhiteSpace(e.MachineName))
            .Select(e =>
            {
                var isThis = thisMachineId.HasValue
                             && e.MachineId.HasValue
                             && e.MachineId.Value == thisMachineId.Value;

                return isThis
                    ? Loc.GetString(WhatsNewStrings.ThisMachineNameFmt, e.MachineName)
                    : e.MachineName;
            })
            .ToList();

        return names.Count == 0
            ? string.Empty
            : Loc.GetString(WhatsNewStrings.DevicesColonFmt, string.Join(", ", names));
    }

    /// <summary>
    /// Filter values match case-sensitively, while billing models compare case-insensitively. Any
    /// unlisted filter, AllFilter included, returns the same list instance rather than a copy.
    /// </summary>
    public static List<LicenseCardViewModel> FilterCards(List<LicenseCardViewModel> cards, string filter)
    {
        return filter switch
        {
            "active" => cards.Where(e => e.IsActive).ToList(),
            "trial" => cards.Where(e => e.IsTrialActive).ToList(),
            "inactive" => cards.Where(e => e.IsInactive).ToList(),
            "subscription" => cards.Where(e => string.Equals(e.BillingModel, "subscription", StringComparison.OrdinalIgnoreCase)).ToList(),
            "maintenance" => cards.Where(e => string.Equals(e.BillingModel, "maintenance", StringComparison.OrdinalIgnoreCase)).ToList(),
            _ => cards
        };
    }

    /// <summary>
    /// Groups appear in the order each product ID first occurs. A group's name is taken from its
    /// first card, and its cards pass through LicenseCardDisplay.CollapseHistory.
    /// </summary>
    public static List<ProductGroupViewModel> GroupByProduct(IEnumerable<LicenseCardViewModel> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);

        return cards.GroupBy(e => e.ProductId)
            .Select(g => new ProductGroupViewModel
            {
                ProductId = g.Key,
                ProductName = g.First().ProductName,
                Cards = LicenseCardDisplay.CollapseHistory(g),
            })
            .ToList();
    }

    /// <summary>
    /// Counts are taken after history collapsing. A card whose IsActive and IsTrialActive are both
    /// true counts toward both Active and Trial.
    /// </summary>
    public static (int Total, int Active, int Trial) Totals(IEnumerable<ProductGroupViewModel> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);

        var cards = groups.SelectMany(e => e.Cards).ToList();

        return (cards.Count, cards.Count(e => e.IsActive), cards.Count(e => e.IsTrialActive));
    }

    /// <summary>
    /// New group objects are built, so the input groups keep their Cards. With an unlisted filter,
    /// though, each new group shares the original Cards list. Groups with no matching cards are
    /// dropped.
    /// </summary>
    public static List<ProductGroupViewModel> FilterGroups(IEnumerable<ProductGroupViewModel> groups, string filter)
    {
        ArgumentNullException.ThrowIfNull(groups);

        return groups.Select(g => new ProductGroupViewModel
            {
                ProductId = g.ProductId,
                ProductName = g.ProductName,
                Cards = FilterCards(g.Cards, filter),
            })
            .Where(g => g.Cards.Count > 0)
            .ToList();
    }
}
