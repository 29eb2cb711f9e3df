/*
 * Declares string-table keys as constants. Top-level keys equal their member name, and keys in the
 * nested Billing.Order, ClaimArea and Msi classes spell their nesting path with dots. The values
 * are looked up through a service such as LocalizationService, whose indexer shows a key that has
 * no text as "[key]". A wrong value therefore appears on screen in brackets rather than failing to
 * compile or throwing.
 */
namespace IxveLor.Infrastructure.Localization;

/// <summary>
/// Ключи строк интерфейса. Значение каждой константы — имя ключа в таблицах строк; у вложенных
/// классов — путь через точку.
/// </summary>
public static class LocalizationKeys
{
    /// <summary>
    /// The top-level keys are kept in alphabetical order by name. A key placed out of order still
    /// works, since lookups go by value.
    /// </summary>
    public const string ActivateMaintenanceOfferTextFormat = "ActivateMaintenanceOfferTextFormat";
    public const string AgreementsIncludedNo = "AgreementsIncludedNo";
    public const string AgreementsIncludedYes = "AgreementsIncludedYes";
    public const string AgreementsTelemetryUndecided = "AgreementsTelemetryUndecided";
    public const string ApiTokensDaysAgo = "ApiTokensDaysAgo";
    public const string ApiTokensInDays = "ApiTokensInDays";
    public const string ApiTokensToday = "ApiTokensToday";
    public const string ApiTokensYesterday = "ApiTokensYesterday";
    public const string AppName = "AppName";
    public const string DevelopersDashboardOpenFailed = "DevelopersDashboardOpenFailed";
    public const string DevelopersUsageChartTooltip = "DevelopersUsageChartTooltip";
    public const string DevelopersUsageFewerThan = "DevelopersUsageFewerThan";
    public const string DevelopersUsageNoData = "DevelopersUsageNoData";
    public const string DevelopersUsageShare = "DevelopersUsageShare";
    public const string DevelopersUsageSuppressedFooter = "DevelopersUsageSuppressedFooter";
    public const string ErrorAgreements = "ErrorAgreements";
    /// <summary>
    /// The flat ShellOrder* keys are separate entries from the dotted Billing.Order.* keys, even
    /// where the names overlap, such as ShellOrderFailedCancelled and Billing.Order.CancelledTitle.
    /// </summary>
    public const string ShellOrderFailedCancelled = "ShellOrderFailedCancelled";
    public const string ShellOrderFailedTitle = "ShellOrderFailedTitle";
    public const string ShellOrderStatusProblemFormat = "ShellOrderStatusProblemFormat";
    public const string ShellOrderStatusUnavailable = "ShellOrderStatusUnavailable";
    public const string ShellOrderWaitEndedTitle = "ShellOrderWaitEndedTitle";
    public const string SubscriptionRenewalAllowed = "SubscriptionRenewalAllowed";
    public const string SubscriptionRenewalNotAllowed = "SubscriptionRenewalNotAllowed";
    public const string SubscriptionRenewalUnknown = "SubscriptionRenewalUnknown";
    public const string SupportBundleCeilingSkindped = "SupportBundleCeilingSkindped";
    public const string SupportBundleQuarantineLimit = "SupportBundleQuarantineLimit";
    public const string SupportBundleQuarantineUnavailable = "SupportBundleQuarantineUnavailable";
    public const string SupportBundleReadSkindped = "SupportBundleReadSkindped";

    /// <summary>
    /// Billing holds no keys of its own. It only nests Order, so every value inside it begins with
    /// "Billing.Order.".
    /// </summary>
    public static class Billing
    {
        /// <summary>
        /// Each value is "Billing.Order." plus the member name, for example PaidTitle gives
        /// "Billing.Order.PaidTitle". A member moved to another class keeps its old value unless
        /// the literal is edited.
        /// </summary>
        public static class Order
        {
            public const string CancelledTitle = "Billing.Order.CancelledTitle";
            public const string EmailSentDetails = "Billing.Order.EmailSentDetails";
            public const string EmailSentTitle = "Billing.Order.EmailSentTitle";
            public const string ExpiredNoPaymentDetails = "Billing.Order.ExpiredNoPaymentDetails";
            public const string PaidDetails = "Billing.Order.PaidDetails";
            public const string PaidTitle = "Billing.Order.PaidTitle";
            public const string PaymentIssueDetails = "Billing.Order.PaymentIssueDetails";
            public const string PaymentIssueTitle = "Billing.Order.PaymentIssueTitle";
            public const string ProcessingErrorRetryDetails = "Billing.Order.ProcessingErrorRetryDetails";
            public const string ProcessingErrorRetryTitle = "Billing.Order.ProcessingErrorRetryTitle";
            public const string ProcessingTitle = "Billing.Order.ProcessingTitle";
            public const string RefundedTitle = "Billing.Order.RefundedTitle";
        }
    }

    /// <summary>
    /// Each value is "ClaimArea." plus the member name, and every member here starts with
    /// PaidSummary.
    /// </summary>
    public static class ClaimArea
    {
        public const string PaidSummaryDetailFailed = "ClaimArea.PaidSummaryDetailFailed";
        public const string PaidSummaryDetailNoProfile = "ClaimArea.PaidSummaryDetailNoProfile";
        public const string PaidSummaryLabel = "ClaimArea.PaidSummaryLabel";
        public const string PaidSummaryLabelSelf = "ClaimArea.PaidSummaryLabelSelf";
        public const string PaidSummaryNone = "ClaimArea.PaidSummaryNone";
        public const string PaidSummaryOtherCurrency = "ClaimArea.PaidSummaryOtherCurrency";
        public const string PaidSummaryRefundCounts = "ClaimArea.PaidSummaryRefundCounts";
        public const string PaidSummaryRefundedNet = "ClaimArea.PaidSummaryRefundedNet";
        public const string PaidSummarySelfNote = "ClaimArea.PaidSummarySelfNote";
        public const string PaidSummaryUnavailable = "ClaimArea.PaidSummaryUnavailable";
    }

    /// <summary>
    /// The "Msi." prefix in these values is written by hand, so it matches the class name only as
    /// long as both are kept in step.
    /// </summary>
    public static class Msi
    {
        public const string ErrorCancelled = "Msi.ErrorCancelled";
        public const string ErrorUninstallCleanupNotSupported = "Msi.ErrorUninstallCleanupNotSupported";
        public const string ErrorUninstallFailed = "Msi.ErrorUninstallFailed";
        public const string ErrorUninstallNotRemoved = "Msi.ErrorUninstallNotRemoved";
        public const string ErrorUninstallRetryLater = "Msi.ErrorUninstallRetryLater";
    }
}
