/*
 * Display models for the licenses page: a card per license, a group of cards per product, an
 * offline-license record, and static helpers that derive status, inactivity and card order. The
 * card's stored properties are set by whoever builds it; its computed properties turn them into
 * badge text, visibilities and progress values on each read. CollapseHistory orders cards through
 * OrderForDisplay and splits them on each card's IsInactive flag. It returns only the cards to
 * show and writes HistoryCount onto the first returned card instance.
 */
using System.Windows;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// ViewModel карточки лицензии
/// </summary>
public class LicenseCardViewModel
{
    public Guid LicenseId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string PlanTier { get; set; } = string.Empty;
    public string BillingModel { get; set; } = string.Empty; // Subscription, Perpetual, Free
    public string Status { get; set; } = string.Empty;
    public int MaxSeats { get; set; }
    public int UsedMachines { get; set; }
    public string SeatsText { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public double CardOpacity { get; set; } = 1.0;
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int? DaysRemaining { get; set; }
    public bool IsExpired { get; set; }
    /// <summary>
    /// Неактивна — истекла, отозвана, приостановлена или заблокирована.
    /// </summary>
    public bool IsInactive { get; set; }
    /// <summary>
    /// Действующая лицензия, не пробная.
    /// </summary>
    public bool IsActive => !IsInactive && !IsTrial;
    /// <summary>
    /// Действующий пробный период.
    /// </summary>
    public bool IsTrialActive => IsTrial && !IsInactive;
    /// <summary>
    /// Сколько неактивных лицензий свёрнуто под этой карточкой.
    /// </summary>
    public int HistoryCount { get; set; }
    public bool HasHistory => HistoryCount > 0;
    public bool IsTrial { get; set; }
    public int? TrialDaysRemaining { get; set; }
    public DateTime? TrialExpiresAt { get; set; }
    public bool IsMaintenanceActive { get; set; }
    public DateTime? MaintenanceExpiresAt { get; set; }
    public int? MaintenanceDaysRemaining { get; set; }
    public string? VersionLockedAt { get; set; }
    /// <summary>
    /// Defaults to empty, so the offline row stays hidden until a non-empty text is assigned; the
    /// machines row below behaves the same way.
    /// </summary>
    public string? OfflineText { get; set; } = string.Empty;
    public string? MachinesText { get; set; } = string.Empty;
    public string? IconUrl { get; set; }

    /// <summary>
    /// Бейдж плана: для пробных — только тир; иначе «Тир · Биллинг».
    /// </summary>
    public string PlanBadge => IsTrial ? GetPlanTierDisplay() : $"{GetPlanTierDisplay()} · {GetBillingModelDisplay()}";

    /// <summary>
    /// Текст бейджа пробной карточки.
    /// </summary>
    public string TrialBadgeText => LocalizationService.Instance["License_TrialBadge"];

    public Visibility TrialBadgeVisibility => IsTrial ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Ширина заполнения бара машин: доля от 80 единиц.
    /// </summary>
    public double SeatsProgressWidth => MaxSeats > 0
        ? Math.Max(0, Math.Min(80, 80.0 * UsedMachines / MaxSeats))
        : 0;

    public string? MaintenanceText { get; set; }

    public string? VersionText { get; set; }

    public string? TrialText { get; set; }

    public string? ExpiresText { get; set; }

    /// <summary>
    /// Доля прошедшего пробного периода для прогресс-бара карточки.
    /// </summary>
    public double TrialProgress
    {
        get
        {
            // Non-trial cards and trials with unknown remaining days report no progress.
            if (!IsTrial || TrialDaysRemaining == null)
                return 0;

            // Elapsed share is clamped to 0..1. For example, 4 days remaining gives 10/14 ≈ 0.71,
            // 20 remaining clamps to 0, and a negative count clamps to 1.
            var total = 14.0; // Standard trial duration from specification
            var remaining = TrialDaysRemaining.Value;
            var elapsed = total - remaining;

            return Math.Max(0, Math.Min(1.0, elapsed / total));
        }
    }

    public Visibility TrialVisibility => IsTrial ? Visibility.Visible : Visibility.Collapsed;

    public Visibility OfflineVisibility => string.IsNullOrEmpty(OfflineText) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility MachinesVisibility => string.IsNullOrEmpty(MachinesText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The maintenance row depends only on a Perpetual billing model, ignoring case, not on whether
    /// MaintenanceText is set.
    /// </summary>
    public Visibility MaintenanceVisibility => !string.Equals(BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Only null hides these rows, so an empty string still shows an empty row, unlike the offline
    /// and machines rows, which also hide on empty.
    /// </summary>
    public Visibility ExpiresVisibility => ExpiresText is not null ? Visibility.Visible : Visibility.Collapsed;

    public Visibility VersionVisibility => VersionText is not null ? Visibility.Visible : Visibility.Collapsed;

    private string GetPlanTierDisplay() => PlanTierDisplayHelper.GetDisplayText(PlanTier);

    private string GetBillingModelDisplay()
    {
        var loc = LocalizationService.Instance;
        // Matching is on the lowercased value. An unrecognised model is shown as stored and null
        // becomes an empty string.
        return BillingModel?.ToLowerInvariant() switch
        {
            "free" => loc["License_FreeType"],
            "perpetual" => loc["License_PerpetualBadge"],
            "subscription" => loc["License_Subscription"],
            _ => BillingModel ?? "",
        };
    }
}

/// <summary>
/// ViewModel группы продукта с несколькими лицензиями
/// </summary>
public class ProductGroupViewModel
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public List<LicenseCardViewModel> Cards { get; set; } = new();
    /// <summary>
    /// The count is the number of cards in the group; the header shows only when there are at least
    /// two.
    /// </summary>
    public string PlansCountText => string.Format(LocalizationService.Instance["Licenses_PlansCountFmt"], Cards.Count);

    public Visibility HeaderVisibility => Cards.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// Информация об offline-лицензии
/// </summary>
public class OfflineLicenseViewModel
{
    public Guid LicenseId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public string ExpiresAtFormatted { get; set; } = string.Empty;
    public int DaysRemaining { get; set; }
}

public static class LicenseCardDisplay
{
    /// <summary>
    /// Entries are lowercase because IsInactive lowercases the status before an ordinal match.
    /// </summary>
    private static readonly string[] InactiveStatuses =
        { "expired", "revoked", "suspended", "blocked" };

    /// <summary>
    /// Дата подтверждения: дата подписи, если задана, иначе дата кэширования.
    /// </summary>
    public static DateTime? ConfirmedAt(DateTime? signedAt, DateTime? cachedAt)
    {
        // A default DateTime counts as missing, so a zero signing date falls back to the cache
        // date, and both missing gives null.
        static DateTime? Meaningful(DateTime? value) => value is { } at && at != default ? at : null;
        return Meaningful(signedAt) ?? Meaningful(cachedAt);
    }

    /// <summary>
    /// Эффективный статус, если задан, иначе обычный статус.
    /// </summary>
    public static string GetEffectiveStatus(string? effectiveStatus, string? status)
        => string.IsNullOrEmpty(effectiveStatus) ? status ?? string.Empty : effectiveStatus;

    public static (string ColorKey, string TextKey) GetStatusDisplay(string? effectiveStatus, bool isTrial)
    {
        // Returns a color resource key and a text key, not the text itself. Status is
        // case-insensitive, an active trial gets the trial look, and null or unknown statuses map
        // to the unknown pair.
        return effectiveStatus?.ToLowerInvariant() switch
        {
            "revoked" => ("ErrorRed", "License_StatusRevoked"),
            "blocked" => ("ErrorRed", "License_StatusBlocked"),
            "suspended" => ("TextMuted", "License_StatusSuspended"),
            "expired" => ("ErrorRed", "License_StatusExpired"),
            "active" when isTrial => ("WarningOrange", "License_TrialFilter"),
            "active" => ("SuccessGreen", "License_StatusActive"),
            _ => ("TextSecondary", "License_StatusUnknown"),
        };
    }

    /// <summary>
    /// Неактивна — истекла либо имеет статус expired, revoked, suspended или blocked.
    /// </summary>
    public static bool IsInactive(string? effectiveStatus, bool isExpired)
        => isExpired || (effectiveStatus is not null
            && InactiveStatuses.Contains(effectiveStatus.ToLowerInvariant(), StringComparer.Ordinal));

    /// <summary>
    /// Активные сверху, неактивные снизу; внутри — от новых к старым.
    /// </summary>
    public static List<LicenseCardViewModel> OrderForDisplay(IEnumerable<LicenseCardViewModel> cards)
    {
        // A null sequence throws here instead of failing later during enumeration.
        ArgumentNullException.ThrowIfNull(cards);
        // False sorts before true, so active cards come first; within each group the newest
        // CreatedAt comes first.
        return cards.OrderBy(c => c.IsInactive).ThenByDescending(c => c.CreatedAt).ToList();
    }

    /// <summary>
    /// Показываются активные лицензии, неактивные сворачиваются в счётчик истории первой карточки; без активных — одна самая новая неактивная со счётчиком остальных.
    /// </summary>
    public static List<LicenseCardViewModel> CollapseHistory(IEnumerable<LicenseCardViewModel> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);
        var ordered = OrderForDisplay(cards);
        // Both lists keep the display order, so index 0 is always the newest card of its kind.
        var active = ordered.Where(c => !c.IsInactive).ToList();
        var inactive = ordered.Where(c => c.IsInactive).ToList();

        // With no active cards, one card stays visible so the product doesn't disappear. For
        // example, three inactive cards return the newest one with HistoryCount 2.
        if (active.Count == 0)
        {
            if (inactive.Count == 0)
                return new List<LicenseCardViewModel>();
            var only = inactive[0];
            only.HistoryCount = inactive.Count - 1;
            return new List<LicenseCardViewModel> { only };
        }

        // Inactive cards are dropped and counted on the first active card. For example, two active
        // and three inactive cards return both active cards, the newest with HistoryCount 3; other
        // cards' HistoryCount is left as it was.
        active[0].HistoryCount = inactive.Count;
        return active;
    }
}
