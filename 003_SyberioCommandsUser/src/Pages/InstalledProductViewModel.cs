/*
 * Builds the display state of one installed-product card from an InstalledProductDto. It copies
 * the identity and version fields, then derives the visibilities, texts and badge tones for
 * updates, incomplete installs, catalog presence and licensing. The constructor looks up the
 * self-healer session by slug and gets an access verdict from InstalledAccessBadge. The license
 * line is built in three layers: ResolveLicenseStatus gives a base, ApplyAccessState can replace
 * it for seat verdicts, and an external-licensing override replaces both. Catalog presence stays
 * None until a caller invokes ApplyCatalogPresence with a card code. That method reuses the
 * blocked flag stored from the DTO.
 */
using System.Windows;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// ViewModel карточки установленного продукта в UI
/// </summary>
public class InstalledProductViewModel
{
    /// <summary>
    /// Blocked flag kept from the DTO so that ApplyCatalogPresence, which runs after construction,
    /// can still see moderation blocking; null means unknown and acts as not blocked, since only
    /// true is tested.
    /// </summary>
    private readonly bool? _isProductBlocked;

    private static IxveLor.Infrastructure.Localization.LocalizationService Loc => IxveLor.Infrastructure.Localization.LocalizationService.Instance;

    public Guid InstallationId { get; }
    public Guid ProductId { get; }
    public string ProductName { get; }
    public string? ProductSlug { get; }
    public string InstalledVersion { get; }
    public bool HasUpdate { get; }
    public string? AvailableVersion { get; }
    public Guid? AvailableReleaseId { get; }
    public Visibility NewerThanPublishedVisibility { get; }
    public string NewerThanPublishedText { get; }
    public string InstalledAtText { get; }
    public string AvailableVersionText { get; }
    public Visibility UpdateBadgeVisibility { get; }
    public string? DistributionType { get; }
    public Guid? UpgradeCode { get; }
    public Guid? ProductCode { get; }
    /// <summary>
    /// The compatibility warning pair is left to callers: nothing in this class sets it, so the
    /// warning stays hidden unless assigned.
    /// </summary>
    public string? CompatibilityWarningText { get; set; }
    public Visibility CompatibilityWarningVisibility { get; set; } = Visibility.Collapsed;
    public string LicenseStatusText { get; }
    public BadgeTone LicenseBadgeTone { get; }
    public Visibility LicenseBadgeVisibility { get; }
    public Guid? LicenseId { get; }
    public string? IconUrl { get; }

    /// <summary>
    /// Кнопка запроса доступа видна, только если для вердикта есть действие и у лицензии есть id.
    /// </summary>
    public InstalledAccessRequestAction AccessRequestAction { get; }
    public Visibility AccessRequestVisibility { get; }
    public string AccessRequestText { get; }
    public Visibility RepairButtonVisibility { get; }
    public Visibility VerifyIntegrityButtonVisibility { get; }
    public Guid ReleaseId { get; }

    public Visibility IncompleteVisibility { get; }
    public Visibility BlockedRefusedVisibility { get; }

    public bool IsSelected { get; set; }
    public string? BundlePath { get; set; }
    /// <summary>
    /// Visibility is computed on every read, so an empty or null path hides the row.
    /// </summary>
    public Visibility BundlePathVisibility => string.IsNullOrEmpty(BundlePath) ? Visibility.Collapsed : Visibility.Visible;
    public string? WorksInText { get; set; }
    public Visibility WorksInVisibility => string.IsNullOrEmpty(WorksInText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Выбор пары плашек строки: незавершённая установка или отказ в починке заблокированного продукта.</summary>
    public static (Visibility Incomplete, Visibility Blocked) DecideIncompleteRows(bool inNeedsReinstall, string? healOutcome, bool? isProductBlocked)
    {
        // The blocked row needs all three: a pending reinstall, a heal outcome of exactly
        // "REFUSED", and a blocked flag of true. For example, (true, "REFUSED", true) gives
        // (Collapsed, Visible), (true, "REFUSED", null) gives (Visible, Collapsed), and false
        // gives both Collapsed.
        var blocked = inNeedsReinstall && healOutcome == "REFUSED" && isProductBlocked == true;
        // Incomplete excludes blocked, so the two rows are never both visible.
        var incomplete = inNeedsReinstall && !blocked;
        return (incomplete ? Visibility.Visible : Visibility.Collapsed,
                blocked ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// The blocked flag wins over any card code, then the codes are checked. They are compared
    /// ordinally and are case-sensitive, so "not_found" or null yields None.
    /// </summary>
    public static InstalledCatalogPresence DecideCatalogPresence(bool? isProductBlocked, string? unavailableCardCode)
    {
        if (isProductBlocked == true)
            return InstalledCatalogPresence.BlockedByModeration;

        if (string.Equals(unavailableCardCode, "PRODUCT_BLOCKED", StringComparison.Ordinal))
            return InstalledCatalogPresence.BlockedByModeration;

        if (string.Equals(unavailableCardCode, "NOT_FOUND", StringComparison.Ordinal))
            return InstalledCatalogPresence.RemovedFromCatalog;

        return InstalledCatalogPresence.None;
    }

    /// <summary>
    /// A null flag is treated like false, so the mark shows only on an explicit true.
    /// </summary>
    public static Visibility DecideNewerThanPublishedMark(bool? installedNewerThanPublished)
        => installedNewerThanPublished == true ? Visibility.Visible : Visibility.Collapsed;

    public InstalledCatalogPresence CatalogPresence { get; private set; } = InstalledCatalogPresence.None;

    /// <summary>
    /// The main plate shows for either non-None state; the details plate shows only for removal
    /// from the catalog, not for moderation blocking.
    /// </summary>
    public Visibility CatalogPlateVisibility => CatalogPresence != InstalledCatalogPresence.None ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CatalogDetailsPlateVisibility => CatalogPresence == InstalledCatalogPresence.RemovedFromCatalog ? Visibility.Visible : Visibility.Collapsed;
    public string CatalogPlateText { get; private set; } = string.Empty;
    public BadgeTone CatalogPlateTone { get; private set; } = BadgeTone.Muted;

    public void ApplyCatalogPresence(string? unavailableCardCode)
    {
        // Recomputes all three plate properties together, so calling it again with a different
        // code fully replaces the previous state.
        CatalogPresence = DecideCatalogPresence(_isProductBlocked, unavailableCardCode);
        CatalogPlateTone = CatalogPresence == InstalledCatalogPresence.BlockedByModeration
            ? BadgeTone.Error
            : BadgeTone.Muted;
        // None maps to an empty text, with the plate collapsed by CatalogPlateVisibility.
        CatalogPlateText = CatalogPresence switch
        {
            InstalledCatalogPresence.RemovedFromCatalog => Loc["Library_ProductRemovedFromCatalog"],
            InstalledCatalogPresence.BlockedByModeration => Loc["Installed_LicenseProductBlocked"],
            _ => string.Empty
        };
    }

    public InstalledProductViewModel(InstalledProductDto dto, DateTime? storedSavedAtUtc = null)
    {
        InstallationId = dto.InstallationId;
        ProductId = dto.ProductId;
        ProductName = dto.ProductName;
        ProductSlug = dto.ProductSlug;
        InstalledVersion = dto.InstalledVersion;
        HasUpdate = dto.HasUpdate;
        AvailableVersion = dto.AvailableVersion;
        AvailableReleaseId = dto.AvailableReleaseId;
        NewerThanPublishedVisibility = DecideNewerThanPublishedMark(dto.InstalledNewerThanPublished);
        NewerThanPublishedText = Loc["Library_InstalledNewerThanPublished"];
        // The installed date is formatted into the localized pattern with the current culture.
        InstalledAtText = string.Format(Loc["Product_UstanovlenoFmt"], dto.InstalledAt);
        // Yields an arrow plus the new version, e.g. "→ 2.1.0", only when an update exists,
        // otherwise an empty string.
        AvailableVersionText = HasUpdate ? "→ " + AvailableVersion : "";
        UpdateBadgeVisibility = HasUpdate ? Visibility.Visible : Visibility.Collapsed;
        DistributionType = dto.DistributionType;
        UpgradeCode = dto.UpgradeCode;
        ProductCode = dto.ProductCode;
        ReleaseId = dto.ReleaseId;
        IconUrl = dto.IconUrl;
        // Also feeds the incomplete-row decision below. There, the slug (an empty string when
        // null) is looked up in the self-healer session's NeedsReinstall map, and a hit supplies
        // the heal outcome passed on.
        _isProductBlocked = dto.IsProductBlocked;

        (IncompleteVisibility, BlockedRefusedVisibility) = DecideIncompleteRows(
            ManifestSelfHealer.Session.NeedsReinstall.TryGetValue(dto.ProductSlug ?? String.Empty, out var healOutcome),
            healOutcome,
            dto.IsProductBlocked);

        // The verdict combines whether the license alone would give a green badge (license,
        // blocked flag, current UTC time) with the parsed access state from the DTO. It drives
        // both the status override and the request action.
        var verdict = InstalledAccessBadge.Decide(
            InstalledAccessBadge.WouldBeGreen(
                dto.License,
                dto.IsProductBlocked,
                DateTime.UtcNow),
            InstalledAccessBadge.Parse(dto.AccessState));

        (LicenseStatusText, LicenseBadgeTone, var licenseStatusMarked) = ApplyAccessState(
            ResolveLicenseStatus(dto.License, dto.CanStartTrial, dto.TrialDays, dto.IsProductBlocked, dto.OffersFreeTier, storedSavedAtUtc),
            verdict,
            seatHolderName: dto.SeatHolderMachineName,
            seatHolderSeenAtUtc: dto.SeatHolderSeenAt);

        // When the licensing mode yields an override text, it wins over everything computed above,
        // including the blocked and seat texts, and forces a green, marked badge.
        var offlineText = ExternalLicenseDisplay.InstalledStatusOverride(dto.LicensingMode, dto.IsProductBlocked == true);
        if (offlineText is not null)
        {
            LicenseStatusText = offlineText;
            LicenseBadgeTone = BadgeTone.Green;
            licenseStatusMarked = true;
        }

        LicenseId = dto.License?.LicenseId;
        // The action depends on the verdict and on whether the current user can manage seats. The
        // button also needs a license id, so a card without a license never shows it.
        AccessRequestAction = InstalledAccessBadge.RequestAction(verdict, CurrentUserContext.Current.CanManageSeats);
        AccessRequestVisibility = AccessRequestAction != InstalledAccessRequestAction.None && LicenseId != null
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Any action other than RequestMachineBind or TransferHere, including None, falls back to the
        // assignment text; it is hidden anyway for None.
        AccessRequestText = AccessRequestAction switch
        {
            InstalledAccessRequestAction.RequestMachineBind => Loc["License_RequestMachineBind"],
            InstalledAccessRequestAction.TransferHere => Loc["Installed_TransferHere"],
            _ => Loc["License_RequestAssignment"],
        };
        // Badge visibility follows the mark flag produced by the status, verdict and override
        // steps above.
        LicenseBadgeVisibility = licenseStatusMarked ? Visibility.Visible : Visibility.Collapsed;
        // The match on "Installer" ignores case, and repair and integrity-check buttons share the
        // same condition.
        var isInstaller = String.Equals(DistributionType, "Installer", StringComparison.OrdinalIgnoreCase);
        RepairButtonVisibility = isInstaller ? Visibility.Visible : Visibility.Collapsed;
        VerifyIntegrityButtonVisibility = isInstaller ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// For the three seat verdicts the base status is discarded, whatever it was, and replaced with
    /// a muted, marked text. Every other verdict passes the base status through unchanged.
    /// </summary>
    private static (string text, BadgeTone tone, bool mark) ApplyAccessState(
        (string text, BadgeTone tone, bool mark) status,
        InstalledAccessBadgeVerdict verdict,
        string? seatHolderName = null,
        DateTime? seatHolderSeenAtUtc = null) => verdict switch
        {
            InstalledAccessBadgeVerdict.HeldElsewhere => (HeldElsewhereText(seatHolderName, seatHolderSeenAtUtc), BadgeTone.Muted, true),
            InstalledAccessBadgeVerdict.NotAssigned => (Loc["Installed_NotAssignedToYou"], BadgeTone.Muted, true),
            InstalledAccessBadgeVerdict.NotBound => (Loc["Installed_NotBoundHere"], BadgeTone.Muted, true),
            _ => status,
        };

    /// <summary>Чужой держатель места с известным временем обращения — текст с именем машины и локальным временем; без времени — общая формулировка.</summary>
    public static string HeldElsewhereText(string? holderName, DateTime? seenAtUtc)
    {
        // The detailed text needs both a non-blank machine name and a seen time. If either is
        // missing, the generic wording is returned.
        if (!string.IsNullOrWhiteSpace(holderName) && seenAtUtc is { } seen)
        {
            // The time is relabelled as UTC regardless of its Kind and then converted to local
            // time. For example, 09:30 UTC on a UTC+3 machine prints "12:30" with the invariant
            // HH:mm pattern.
            var local = System.DateTime.SpecifyKind(seen, System.DateTimeKind.Utc).ToLocalTime();
            return string.Format(Loc["Installed_HeldByOtherMachineFmt"], holderName, local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        }
        return Loc["Installed_HeldByOtherMachine"];
    }

    /// <summary>
    /// Текст и тон статуса лицензии для карточки «Установленные».
    /// </summary>
    private static (string text, BadgeTone tone, bool mark) ResolveLicenseStatus(
        LicenseInfoDto? license,
        bool canStartTrial,
        int? trialDays,
        bool? isProductBlocked = null,
        bool? offersFreeTier = null,
        DateTime? storedSavedAtUtc = null)
    {
        // Checked before anything else, so a blocked product shows the blocked text even without
        // license info.
        if (isProductBlocked == true)
            return (Loc["Installed_LicenseProductBlocked"], BadgeTone.Error, true);

        if (license is null)
        {
            // Fallback to canStartTrial if license info not available
            if (canStartTrial && trialDays.HasValue && trialDays.Value > 0)
            {
                // The plural suffix picks the resource key that matches the day count, e.g. 14
                // days selects the form for 14, appended after the trial-available text.
                return (Loc["License_TrialAvailable"] + " • " +
                        string.Format(Loc["Installed_LicenseTrialDaysFmt" + PluralForms.Suffix(trialDays.Value)], trialDays.Value), BadgeTone.Green, true);
            }
            // Only an explicit false means no license; null falls through to the free text.
            if (offersFreeTier == false)
                return (Loc["Installed_LicenseNoLicense"], BadgeTone.Muted, true);
            return (Loc["Installed_LicenseFree"], BadgeTone.Green, true);
        }

        // Term state is derived from the license fields, the stored save time and the current UTC
        // time, and is reused by the expiry check and the subscription day count.
        var term = LicenseTermView.OfLicense(license.IsExpired, license.DaysRemaining, license.ExpiresAt, license.IsTrial, license.TrialExpiresAt, storedSavedAtUtc, DateTime.UtcNow);
        if (term.IsExpired)
        {
            // Для неактивных пишем дату окончания — так пользователь понимает, почему доступа больше нет.
            return (PlanTierDisplayHelper.WithTierPrefix(String.Format(Loc["License_ExpiredDateFmt"], license.ExpiresAt!.Value.MoscowShortDate()), license.PlanTier), BadgeTone.Warning, true);
        }

        // Дата и оставшиеся дни, как на странице «Лицензии».
        if (LicenseTermView.StillActive(license.IsTrial, license.TrialExpiresAt, storedSavedAtUtc, DateTime.UtcNow) && license.TrialExpiresAt.HasValue)
        {
            // Missing remaining days show as 0, which also selects the plural form for 0.
            var days = LicenseTermView.OwnTermDays(license.TrialDaysRemaining, license.TrialExpiresAt, storedSavedAtUtc, DateTime.UtcNow) ?? 0;
            var date = license.TrialExpiresAt.Value.MoscowShortDate();
            var tail = string.Format(Loc["License_ExpiryDateDaysFmt" + PluralForms.Suffix(days)], date, days);
            return (Loc["Installed_LicenseTrial"] + " • " + tail, BadgeTone.Blue, true);
        }

        // Perpetual is matched case-insensitively and tested before the subscription branch, so a
        // perpetual license never shows a subscription expiry line.
        var isPerpetual = String.Equals(license.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase);

        if (isPerpetual)
        {
            // The maintenance line appears only while maintenance is still active and has an end
            // date; otherwise the plain perpetual text is used.
            if (LicenseTermView.StillActive(license.IsMaintenanceActive, license.MaintenanceExpiresAt, storedSavedAtUtc, DateTime.UtcNow) && license.MaintenanceExpiresAt!.HasValue)
            {
                var days = LicenseTermView.OwnTermDays(license.MaintenanceDaysRemaining, license.MaintenanceExpiresAt, storedSavedAtUtc, DateTime.UtcNow) ?? 0;
                var date = license.MaintenanceExpiresAt.Value.ToString("dd.MM.yy");
                var tail = string.Format(Loc["License_ExpiryDateDaysFmt" + PluralForms.Suffix(days)], date, days);
                return (PlanTierDisplayHelper.WithTierPrefix(Loc["License_Maintenance"] + " • " + tail, license.PlanTier), BadgeTone.Neutral, true);
            }
            return (PlanTierDisplayHelper.WithTierPrefix(Loc["License_Perpetual"], license.PlanTier), BadgeTone.Neutral, true);
        }

        // The subscription branch uses the day count from the computed term rather than the raw
        // license field.
        if (license.ExpiresAt.HasValue)
        {
            var days = term.DaysRemaining ?? 0;
            var date = license.ExpiresAt.Value.MoscowShortDate();
            var tail = string.Format(Loc["License_ExpiryDateDaysFmt" + PluralForms.Suffix(days)], date, days);
            return (PlanTierDisplayHelper.WithTierPrefix(Loc["License_Subscription"] + " • " + tail, license.PlanTier), BadgeTone.Neutral, true);
        }

        // Non-perpetual license with no expiry date: only the generic active text, with the tier
        // prefix.
        return (PlanTierDisplayHelper.WithTierPrefix(Loc["Installed_LicenseActive"], license.PlanTier), BadgeTone.Neutral, true);
    }

}
