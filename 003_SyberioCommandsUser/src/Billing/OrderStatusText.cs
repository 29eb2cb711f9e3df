using IxveLor.Contracts.Billing;
using IxveLor.Contracts.Serialization;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace Syberio.Commands.User.Billing;

/// <summary>
///     Derives the localized display strings for one purchase's final status
///     from a <see cref="PaymentOrderStatusResponse" />.
/// </summary>
public static class OrderStatusText
{
    // The culture is read fresh per call through the shared localization service.
    private static LocalizationService Localizer => LocalizationService.Instance;

    /// <summary>
    ///     Whether this purchase is paid: a string comparison on the normalized,
    ///     server-owned status.
    /// </summary>
    public static bool IsPaid(PaymentOrderStatusResponse data)
        => NormalizeStatus(data) == PaymentOrderStatus.Paid;

    /// <summary>
    ///     Normalize the wire status to PascalCase before comparing. Null or empty
    ///     statuses normalize to the empty string.
    /// </summary>
    private static string NormalizeStatus(PaymentOrderStatusResponse data)
    {
        // A null or empty status becomes the empty string, so no switch arm matches it and the
        // fallback arms handle it.
        if (string.IsNullOrEmpty(data.Status))
        {
            return string.Empty;
        }

        // The wire status may arrive in another casing, so it is normalized to PascalCase to match
        // the PaymentOrderStatus constants the switches compare against.
        return EnumWireFormat.PascalCase(data.Status);
    }

    /// <summary>
    /// Declined shares the PaymentIssue title, so both statuses read the same to the user.
    /// </summary>
    public static string Title(PaymentOrderStatusResponse data) => NormalizeStatus(data) switch
    {
        PaymentOrderStatus.Paid => Localizer[LocalizationKeys.Billing.Order.PaidTitle],
        PaymentOrderStatus.PaymentIssue => Localizer[LocalizationKeys.Billing.Order.PaymentIssueTitle],
        PaymentOrderStatus.Declined => Localizer[LocalizationKeys.Billing.Order.PaymentIssueTitle],
        PaymentOrderStatus.ProcessingErrorRetry => Localizer[LocalizationKeys.Billing.Order.ProcessingErrorRetryTitle],
        PaymentOrderStatus.ExpiredNoPayment => Localizer[LocalizationKeys.Billing.Order.ExpiredNoPaymentDetails],
        PaymentOrderStatus.Processing => Localizer[LocalizationKeys.Billing.Order.ProcessingTitle],
        PaymentOrderStatus.Cancelled => Localizer[LocalizationKeys.Billing.Order.CancelledTitle],
        PaymentOrderStatus.Refunded => Localizer[LocalizationKeys.Billing.Order.RefundedTitle],
        PaymentOrderStatus.EmailSent => Localizer[LocalizationKeys.Billing.Order.EmailSentTitle],

        // Any other status shows the server's own name.
        _ => data.Status
    };

    /// <summary>
    /// Amounts with no currency are formatted as CHF here and in the fallback arm. The three
    /// failure statuses try the client-side decline text first and use a generic line only when
    /// that yields null.
    /// </summary>
    public static string Details(PaymentOrderStatusResponse data) => NormalizeStatus(data) switch
    {
        PaymentOrderStatus.EmailSent => string.Format(
            Localizer[LocalizationKeys.Billing.Order.EmailSentDetails],
            data.ProductName,
            data.PlanName,
            PageHelpers.FormatCurrency(data.Amount, data.Currency ?? "CHF")),

        // Resolve the decline reason client-side from the wire codes in the current language;
        // falls back to the server reason text and then to the generic line.
        PaymentOrderStatus.PaymentIssue => PaymentDeclineText.Resolve(
                data.FailureReasonCode, data.IssuerCountry, data.FailureReason)
            ?? Localizer[LocalizationKeys.Billing.Order.PaymentIssueDetails],
        PaymentOrderStatus.Declined => PaymentDeclineText.Resolve(
                data.FailureReasonCode, data.IssuerCountry, data.FailureReason)
            ?? Localizer[LocalizationKeys.Billing.Order.PaymentIssueDetails],
        PaymentOrderStatus.ProcessingErrorRetry => PaymentDeclineText.Resolve(
                data.FailureReasonCode, data.IssuerCountry, data.FailureReason)
            ?? Localizer[LocalizationKeys.Billing.Order.ProcessingErrorRetryDetails],
        PaymentOrderStatus.ExpiredNoPayment => Localizer[LocalizationKeys.Billing.Order.ExpiredNoPaymentDetails],
        PaymentOrderStatus.Paid => Localizer[LocalizationKeys.Billing.Order.PaidDetails],

        // Any other status: the product name and the formatted amount.
        _ => $"{data.ProductName} — {PageHelpers.FormatCurrency(data.Amount, data.Currency ?? "CHF")}",
    };
}
