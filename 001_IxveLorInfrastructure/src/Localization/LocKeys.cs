/*
 * Holds string-table keys as constants in three static classes, so callers refer to a checked
 * member name instead of typing the key. Keys nested under HostLamp carry the class path as a
 * dotted prefix, while LocKey and L10nKeys store the member name itself as the value.
 */
namespace IxveLor.Infrastructure.Localization;

/// <summary>
/// Ключи строк интерфейса по областям. Значение ключа — его путь через точку.
/// </summary>
public static class LocKeys
{
    /// <summary>
    /// Each value is a literal, not built from nameof, so renaming the class or a member leaves the
    /// key unchanged until the literal is edited too.
    /// </summary>
    public static class HostLamp
    {
        public const string ConnectedCount = "HostLamp.ConnectedCount";
        public const string ConnectedFamily = "HostLamp.ConnectedFamily";
        public const string ConnectedUnknown = "HostLamp.ConnectedUnknown";

        /// <summary>Имена проверяемых параметров.</summary>
        public const string GuardConnectionsNull = "connections";
        /// <summary>
        /// These values are bare parameter names with no "HostLamp." prefix, so they do not follow
        /// the dotted-path rule of the enclosing class.
        /// </summary>
        public const string GuardShowNull = "show";
        public const string GuardActiveNull = "active";
    }
}

/// <summary>Ключи строк поиска; значение равно имени.</summary>
public static class LocKey
{
    public const string Common_Search = "Common_Search";
    public const string Search_GroupMoreFmt = "Search_GroupMoreFmt";
    public const string Search_NoMatches = "Search_NoMatches";
    public const string Search_RestrictedNote = "Search_RestrictedNote";
}

/// <summary>Ключи строк продаж и транзакций; значение равно имени.</summary>
public static class L10nKeys
{
    /// <summary>
    /// The prefixes AdminLog_, PlanFilter_, Release_, SaleLog_ and Transactions_ are part of each
    /// flat key, not nested paths.
    /// </summary>
    public const string AdminLog_UserSubMonthly = "AdminLog_UserSubMonthly";
    public const string AdminLog_UserSubYearly = "AdminLog_UserSubYearly";
    public const string PlanFilter_UserEnterpriseTier = "PlanFilter_UserEnterpriseTier";
    public const string PlanFilter_UserFreeTier = "PlanFilter_UserFreeTier";
    public const string PlanFilter_UserOnceValue = "PlanFilter_UserOnceValue";
    public const string PlanFilter_UserPaidTier = "PlanFilter_UserPaidTier";
    public const string Release_PoolPurchase = "Release_PoolPurchase";
    public const string SaleLog_PlanPeriod = "SaleLog_PlanPeriod";
    public const string SaleLog_ProductPool = "SaleLog_ProductPool";
    public const string SaleLog_RefundedAmount = "SaleLog_RefundedAmount";
    public const string SaleLog_RefundedAmountOn = "SaleLog_RefundedAmountOn";
    public const string Transactions_TypePurchase = "Transactions_TypePurchase";
    public const string Transactions_TypeRenewal = "Transactions_TypeRenewal";
    public const string Transactions_TypeSubscription = "Transactions_TypeSubscription";
    public const string Transactions_TypeUpgrade = "Transactions_TypeUpgrade";
}
