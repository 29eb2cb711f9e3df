/*
 * Turns a deserialized cashier check into localized display lines. The payment, single refund and
 * refund list groups each pair a Known flag with a Read flag. Known decides whether the group
 * reports anything. Read decides between formatting the state and showing an error code.
 * PaymentLine, RefundLine and RefundsLines each read their group and pass status, amount and
 * reason through CashierState, and ReportText joins their output in that order with the current
 * culture.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// POST <c>admin/orders/{id}/cashier-check</c> — payment and refund state as read from the cashier.
/// </summary>
public class AdminPaidOrderCashierCheck
{
    /// <summary>
    /// When false, PaymentLine shows the unknown-payment text and ignores every other payment
    /// field.
    /// </summary>
    [JsonPropertyName("paymentKnown")]
    public bool PaymentKnown { get; set; }

    /// <summary>
    /// Consulted only when PaymentKnown is true; false makes PaymentLine show PaymentErrorCode
    /// instead of status, amount and reason.
    /// </summary>
    [JsonPropertyName("paymentRead")]
    public bool PaymentRead { get; set; }

    [JsonPropertyName("paymentStatus")]
    public string? PaymentStatus { get; set; }

    [JsonPropertyName("paymentAmount")]
    public decimal? PaymentAmount { get; set; }

    [JsonPropertyName("paymentCurrency")]
    public string? PaymentCurrency { get; set; }

    [JsonPropertyName("paymentCancellationReason")]
    public string? PaymentCancellationReason { get; set; }

    [JsonPropertyName("paymentErrorCode")]
    public string? PaymentErrorCode { get; set; }

    /// <summary>
    /// False yields the no-refund text, so the refund fields below matter only when this is true.
    /// </summary>
    [JsonPropertyName("refundKnown")]
    public bool RefundKnown { get; set; }

    [JsonPropertyName("refundRead")]
    public bool RefundRead { get; set; }

    [JsonPropertyName("refundStatus")]
    public string? RefundStatus { get; set; }

    [JsonPropertyName("refundAmount")]
    public decimal? RefundAmount { get; set; }

    [JsonPropertyName("refundCurrency")]
    public string? RefundCurrency { get; set; }

    [JsonPropertyName("refundCancellationReason")]
    public string? RefundCancellationReason { get; set; }

    [JsonPropertyName("refundErrorCode")]
    public string? RefundErrorCode { get; set; }

    /// <summary>
    /// These three fields govern RefundsLines the same way for the refund list; false here
    /// contributes no lines at all.
    /// </summary>
    [JsonPropertyName("refundsKnown")]
    public bool RefundsKnown { get; set; }

    [JsonPropertyName("refundsRead")]
    public bool RefundsRead { get; set; }

    [JsonPropertyName("refundsErrorCode")]
    public string? RefundsErrorCode { get; set; }

    [JsonPropertyName("refunds")]
    public List<AdminCashierRefund>? Refunds { get; set; }

    /// <summary>
    /// Evaluated on each access, so every line uses whatever Instance returns at the moment it is
    /// built.
    /// </summary>
    private static LocalizationService Loc => LocalizationService.Instance;

    public string PaymentLine
    {
        get
        {
            if (!PaymentKnown) return Loc["Admin_PaidUnfulfilled_VerifyCashier_PaymentUnknown"];
            // A missing error code prints as "?", so the unread template always receives an
            // argument.
            return PaymentRead
                ? string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyCashier_PaymentFmt"],
                    CashierState(PaymentStatus, PaymentAmount, PaymentCurrency, PaymentCancellationReason))
                : string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyCashier_UnreadFmt"], PaymentErrorCode ?? "?");
        }
    }

    public string RefundLine
    {
        get
        {
            if (!RefundKnown) return Loc["Admin_PaidUnfulfilled_VerifyCashier_RefundNone"];
            // Reuses the payment's unread template, so only the error code marks an unread refund
            // apart from an unread payment.
            return RefundRead
                ? string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyCashier_RefundFmt"],
                    CashierState(RefundStatus, RefundAmount, RefundCurrency, RefundCancellationReason))
                : string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyCashier_UnreadFmt"], RefundErrorCode ?? "?");
        }
    }

    public List<string> RefundsLines
    {
        get
        {
            // An empty list lets ReportText end right after the refund line.
            if (!RefundsKnown) return new List<string>();
            // A failed list read collapses to one line carrying RefundsErrorCode, not one line per
            // refund.
            if (!RefundsRead)
                return new List<string> { string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyCashier_RefundsUnavailableFmt"], RefundsErrorCode ?? "?") };
            // Null and empty lists both give the single none text, so a successful read with no
            // refunds still shows a line.
            if (Refunds == null || Refunds.Count == 0)
                return new List<string> { Loc["Admin_PaidUnfulfilled_VerifyCashier_RefundsNone"] };
            // One line per refund in list order; a null or empty RefundId prints as "?".
            return Refunds.Select(r => string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_VerifyCashier_RefundsLineFmt"],
                string.IsNullOrEmpty(r.RefundId) ? "?" : r.RefundId,
                CashierState(r.Status, r.Amount, r.Currency, r.CancellationReason))).ToList();
        }
    }

    /// <summary>Payment line, refund line and refund list lines, separated by newlines.</summary>
    public string ReportText
    {
        get
        {
            // The payment and refund lines are always present, so two refunds give four lines
            // joined with Environment.NewLine.
            var lines = new List<string> { PaymentLine, RefundLine };
            lines.AddRange(RefundsLines);
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Starts from the status name, then appends the formatted amount and reason when present. For
    /// example, "succeeded" with amount 100 and a null currency gives the succeeded text followed
    /// by the amount template filled with 100 formatted as RUB.
    /// </summary>
    private static string CashierState(string? status, decimal? amount, string? currency, string? reason)
    {
        // Only the listed spellings match, so "SUCCEEDED" falls to the default arm and is shown
        // unchanged.
        var name = status switch
        {
            "Succeeded" or "succeeded" => Loc["Admin_PaidUnfulfilled_Cashier_Succeeded"],
            "Canceled" or "canceled" => Loc["Admin_PaidUnfulfilled_Cashier_Canceled"],
            "Pending" or "pending" or "WaitingForCapture" or "waiting_for_capture" => Loc["Admin_PaidUnfulfilled_Cashier_Pending"],
            "" or null => Loc["Admin_PaidUnfulfilled_Cashier_StatusUnnamed"],
            _ => status
        };
        var text = name;
        // A null currency is passed to the formatter as "RUB".
        if (amount.HasValue) text += string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_Cashier_AmountFmt"], PageHelpers.FormatCurrency(amount.Value, currency ?? "RUB", CultureInfo.CurrentCulture));
        // An empty reason adds nothing, the same as null.
        if (!string.IsNullOrEmpty(reason)) text += string.Format(CultureInfo.CurrentCulture, Loc["Admin_PaidUnfulfilled_Cashier_ReasonFmt"], reason);
        return text;
    }
}
