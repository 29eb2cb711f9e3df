/*
 * Keys of localized strings that carry a number; every constant's value is identical to its member
 * name, and the value, not the name, is the key text that lookups match.
 */
namespace IxveLor.Infrastructure.Localization;

/// <summary>
/// Ключи локализованных строк с числом.
/// </summary>
public static class LocKeyPrefixes
{
    /// <summary>
    /// Notify keys share a prefix; keep the value text exactly as written.
    /// </summary>
    public const string Notify_GraceRemaining = "Notify_GraceRemaining";
    public const string Notify_OfflineExpiring = "Notify_OfflineExpiring";
    public const string Notify_OfflineRemaining = "Notify_OfflineRemaining";
    public const string DevProfile_TeamCount = "DevProfile_TeamCount";
    public const string DevTokens_UsedAgo = "DevTokens_UsedAgo";
    public const string DevTokens_ExpiresIn = "DevTokens_ExpiresIn";
    /// <summary>
    /// The extra spaces here only align the line; the key text is unchanged.
    /// </summary>
    public const string Dev_FaylFmt      = "Dev_FaylFmt";
    public const string DevProduct_ReleaseFilesFmt = "DevProduct_ReleaseFilesFmt";
    public const string DevPlan_SeatsFmt = "DevPlan_SeatsFmt";
    /// <summary>
    /// A separate key from Dev_FaylFmt, not a variant of it; both must stay distinct.
    /// </summary>
    public const string Dev_FaylFmt2 = "Dev_FaylFmt2";
    public const string Dev_ItogoFaylFmt = "Dev_ItogoFaylFmt";
    public const string License_WorksOfflineUntilFmt = "License_WorksOfflineUntilFmt";
    public const string Installed_LicenseTrialDaysFmt = "Installed_LicenseTrialDaysFmt";
    public const string License_ExpiryDateDaysFmt = "License_ExpiryDateDaysFmt";
    public const string Product_TrialAvailableDaysFmt = "Product_TrialAvailableDaysFmt";
    /// <summary>
    /// Unlike its Fmt neighbours it has no suffix, and the suffix is part of the key text, so
    /// adding one would break the match.
    /// </summary>
    public const string Product_TryProTrial = "Product_TryProTrial";
    public const string License_DnNazadFmt = "License_DnNazadFmt";
    public const string Purchase_TryDaysFree = "Purchase_TryDaysFree";
    public const string Product_MaintenanceExpiringDesc = "Product_MaintenanceExpiringDesc";
    public const string License_MaintenanceNearExpiry = "License_MaintenanceNearExpiry";
    public const string License_BuyMoreDaysRemaining = "License_BuyMoreDaysRemaining";
    public const string Product_TrialDaysRemaining = "Product_TrialDaysRemaining";
    public const string License_TrialDaysRemaining = "License_TrialDaysRemaining";
    public const string Price_TrialDaysFreeFmt = "Price_TrialDaysFreeFmt";
    public const string DevDash_UnansweredReviews = "DevDash_UnansweredReviews";
    public const string AdminFinance_OrdersCountFmt = "AdminFinance_OrdersCountFmt";
    public const string AdminFinance_PayoutRequestsFmt = "AdminFinance_PayoutRequestsFmt";
    public const string Admin_EventsCountFmt = "Admin_EventsCountFmt";
    /// <summary>
    /// Like every key here, the value must equal the stored string exactly.
    /// </summary>
    public const string AdminQueue_TasksCount = "AdminQueue_TasksCount";
}
