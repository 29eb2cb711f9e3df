using System.Collections.Generic;

using System.Globalization;

using IxveLor.Contracts.Notifications;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Bell;

/// <summary>
/// The pure renderer behind the bell: one <see cref="UserNotificationKind"/> + the item's Fact tokens in, two
/// localised lines out. Every line is rebuilt from the tokens at render time against the current UI language.
/// No clock, no UI — unit-testable on its own.
///
/// A kind that is missing its identifying token renders the localised unavailable text rather than a false line.
/// </summary>
public static class NotificationText
{
    /// <summary>The two lines of a bell item.</summary>
    public sealed record Lines(string Title, string Subtitle);

    private static LocalizationService Loc => LocalizationService.Instance;

    public static Lines For(UserNotificationKind kind, IReadOnlyDictionary<string, string>? facts)
    {
        // A null fact set is treated as empty, so every kind that needs a token renders the
        // unavailable text instead of throwing.
        facts ??= new Dictionary<string, string>();
        var receipt = Fact("SaleNumber", facts);
        // Null when the total is missing or not an invariant-culture number, so kinds that use
        // amount ?? dateLine fall back to the date.
        var amount = AmountWithCurrency(Fact("TotalGross", facts), Fact("CurrencyCode", facts));
        var date = BusinessDate(Fact("BusinessDate", facts));
        // The date line is built once and reused as the subtitle by several kinds; it is empty
        // when the date fact is absent or not yyyy-MM-dd.
        var dateLine = date is null ? string.Empty : string.Format(Loc["Bell_Sub_Auf"], date);

        // A null arm means the required identifying fact is missing or the kind is not handled;
        // both fall through to the unavailable text below.
        Lines? lines = kind switch
        {
            UserNotificationKind.SaleRecorded => Title(receipt, "Bell_Title_SaleRecorded", dateLine),

            UserNotificationKind.StornoRecorded => Title(receipt, "Bell_Title_StornoRecorded", dateLine),

            UserNotificationKind.RefundRecorded => Title(receipt, "Bell_Title_RefundRecorded", dateLine),

            UserNotificationKind.PaymentReverted => Title(receipt, "Bell_Title_PaymentReverted", amount ?? dateLine),

            UserNotificationKind.SettlementClosed => Title(receipt, "Bell_Title_SettlementClosed", dateLine),

            UserNotificationKind.ExternalPayment =>
                Assignment(Fact("PaymentNumber", facts), Fact("PayableType", facts), amount ?? dateLine),

            UserNotificationKind.SpecialItemBooked => Title(receipt, "Bell_Title_SpecialBooked", amount),

            UserNotificationKind.SpecialStornoBooked => Title(receipt, "Bell_Title_SpecialStorno", amount),

            UserNotificationKind.RoundingOffBooked => Title(receipt, "Bell_Title_RoundingOff", amount),

            UserNotificationKind.CashCorrectionRecorded =>
                receipt is null
                    ? new Lines(Loc["Bell_Title_CashCorrectedSimple"], amount ?? string.Empty)
                    : Title(receipt, "Bell_Title_CashCorrected", amount),

            UserNotificationKind.LimitReached => new Lines(Loc["Bell_ItemTitle_LimitReached"], amount ?? string.Empty),

            UserNotificationKind.CashMovementRecorded =>
                Movement(Fact("CashFund", facts), receipt, Fact("Direction", facts)),

            UserNotificationKind.SettlementReopened => Reopened(receipt, Fact("Reason", facts)),

            UserNotificationKind.FailureOccurred => Title(receipt, "Bell_Title_Failure", null),

            UserNotificationKind.TillParked => Title(Fact("Till", facts), "Bell_Title_TillParked", null),

            _ => null,
        };

        return lines ?? new Lines(Loc["Bell_ItemTitle_Unavailable"], string.Empty);
    }

    /// <summary>Formats the localised <paramref name="key"/> around <paramref name="head"/>; a missing head fails the line.</summary>
    private static Lines? Title(string? head, string key, string? sub) =>
        head is null ? null : new Lines(string.Format(Loc[key], head), sub ?? string.Empty);

    /// <summary>A payment assignment: the payable type picks the localised head; an unknown type gets the generic one.</summary>
    private static Lines? Assignment(string? number, string? payableType, string? sub)
    {
        if (number is null) return null;
        var head = payableType switch
        {
            TenderPayableTypes.Receivable or TenderPayableTypes.Invoice => Loc["Bell_Head_Receivable"],
            TenderPayableTypes.Customer => Loc["Bell_Head_Prepayment"],
            TenderPayableTypes.Order => Loc["Bell_Head_Order"],
            TenderPayableTypes.Layaway => Loc["Bell_Head_Layaway"],
            TenderPayableTypes.Voucher or TenderPayableTypes.GiftCard => Loc["Bell_Head_Voucher"],
            TenderPayableTypes.CreditNote or TenderPayableTypes.Refund or TenderPayableTypes.Return => Loc["Bell_Head_CreditNote"],
            _ => Loc["Bell_Head_Payment"],
        };
        // The number fills the first placeholder and the payable head the second, so the localised
        // format must keep that order.
        return new Lines(string.Format(Loc["Bell_Title_ExternalPayment"], number, head), sub ?? string.Empty);
    }

    /// <summary>A cash movement line: fund and receipt are both required; the direction picks the title.</summary>
    private static Lines? Movement(string? fund, string? receipt, string? direction)
    {
        if (fund is null || receipt is null) return null;
        // Only "Out" in any case selects the cash-out title; a missing or different direction
        // renders as cash in.
        var key = string.Equals(direction, "Out", StringComparison.OrdinalIgnoreCase) ? "Bell_Title_CashOut" : "Bell_Title_CashIn";
        return new Lines(string.Format(Loc[key], fund, receipt), string.Empty);
    }

    /// <summary>A reopen line whose title depends on the recorded reason; an unknown reason fails the line.</summary>
    private static Lines? Reopened(string? receipt, string? reason)
    {
        if (receipt is null) return null;
        // Plain string equality, so the reason must match exactly, including case.
        var key = reason == BusinessReasons.RecordedInError ? "Bell_Title_ReopenedRecordedInError"
            : reason == BusinessReasons.AppAutoclose ? "Bell_Title_ReopenedAppAutoclose"
            : null;
        return key is null ? null : new Lines(string.Format(Loc[key], receipt), string.Empty);
    }

    /// <summary>A money amount plus its display code; a missing or Cent code shows the Cent display spelling while
    /// the persisted code stays ISO.</summary>
    private static string? AmountWithCurrency(string? amount, string? code)
    {
        // Invariant culture is used so stored values like "12.50" read the same whatever the UI
        // language.
        if (amount is null || !decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return null;
        var display = code is null || code == CurrencyCodes.Cent ? CurrencyCodes.CentDisplay : code;
        return MoneyText.Number(value, null) + " " + display;
    }

    /// <summary>The stored business date re-rendered for display, or <c>null</c> when absent or unparsable.</summary>
    private static string? BusinessDate(string? value) =>
        value is not null && DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
            : null;

    /// <summary>A fact value, or <c>null</c> when the token is absent or blank.</summary>
    private static string? Fact(string name, IReadOnlyDictionary<string, string> facts) =>
        facts.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}
