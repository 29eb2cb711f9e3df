using System;
using System.Collections.Generic;
using System.Globalization;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace Syberio.Commands.User.Billing;

/// <summary>
///     The display state of the small paid-money tile in the claim area.
/// </summary>
public sealed record PaidSummaryTile(
    bool Visible,
    string Label,
    string Value,
    string? Detail,
    string? ToolTip,
    bool Failed);

/// <summary>
///     The small claim-area picture of one billing period's PAID money.
///     Every value is the server's own number, merely arranged; nothing is recomputed.
/// </summary>
public static class PaidSummaryPicture
{
    /// <summary>
    ///     The first day (January 1) of the calendar year.
    /// </summary>
    public static DateTime YearStart(int year) => new(year, 1, 1);

    /// <summary>
    /// This is December 31 at 00:00, since the time of day is left at zero.
    /// </summary>
    public static DateTime YearEnd(int year) => new(year, 12, 31);

    /// <summary>
    ///     Build the tile from the payment summary response and its read outcome —
    ///     <see langword="null" /> is "not read". <paramref name="text" /> localizes a key;
    ///     <paramref name="culture" /> formats every number.
    /// </summary>
    public static PaidSummaryTile Build(
        int year,
        ApiResponse<AccountPaymentSummaryResponse>? response,
        Func<string, string> text,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(culture);
        // The label is built before any outcome check, so even the failed and hidden tiles carry
        // the year. For example, year 2024 fills placeholder {0}.
        var label = string.Format(culture, text(LocalizationKeys.ClaimArea.PaidSummaryLabel), year);
        // A null response means the summary was never read. This shows a visible failed tile,
        // unlike a 404.
        if (response == null)
        {
            return Failed(label, text(LocalizationKeys.ClaimArea.PaidSummaryUnavailable),
                text(LocalizationKeys.ClaimArea.PaidSummaryDetailFailed));
        }

        // Not found: the tile is hidden.
        if (!response.IsSuccess && response.StatusCode == 404)
        {
            // Hidden tile: Visible is false, and the value and notes are empty.
            return new PaidSummaryTile(false, label, string.Empty, null, null, false);
        }

        // A success with no data is treated like an error rather than shown as zero.
        if (!response.IsSuccess || response.Data == null)
        {
            var detail = response.ErrorCode == ApiErrorCodes.ParameterRequired
                // A missing billing profile reads as "no orders yet", not a generic read failure.
                ? text(LocalizationKeys.ClaimArea.PaidSummaryDetailNoProfile)
                : text(LocalizationKeys.ClaimArea.PaidSummaryDetailFailed);
            return Failed(label, text(LocalizationKeys.ClaimArea.PaidSummaryUnavailable), detail);
        }

        var data = response.Data;

        // Ordinal comparison, so only an exact match with ScopeOwn switches to the self label and
        // self note.
        var selfScoped = string.Equals(data.Scope, AccountPaymentSummaryResponse.ScopeOwn, StringComparison.Ordinal);

        // The tile's label follows the served scope.
        label = string.Format(
            culture,
            text(selfScoped ? LocalizationKeys.ClaimArea.PaidSummaryLabelSelf : LocalizationKeys.ClaimArea.PaidSummaryLabel),
            year);

        // Notes are built before the zero-order check, so even the "none" tile keeps its tooltip.
        var notes = NoteFor(data, selfScoped, text, culture);

        // With no orders, the tile shows a "none" text instead of formatted zero amounts, and no
        // refund or net detail.
        if (data.OrderCount == 0)
        {
            return new PaidSummaryTile(
                true, label, text(LocalizationKeys.ClaimArea.PaidSummaryNone),
                Detail: null, ToolTip: notes, Failed: false);
        }

        var currency = data.Currency;
        // Paid, refunded and net all use the one summary currency. Net is shown as served, not as
        // Paid minus Refunded.
        var refundedAndNet = string.Format(culture, text(LocalizationKeys.ClaimArea.PaidSummaryRefundedNet),
            PageHelpers.FormatCurrency(data.Refunded, currency, culture),
            PageHelpers.FormatCurrency(data.Net, currency, culture));
        return new PaidSummaryTile(
            true, label, PageHelpers.FormatCurrency(data.Paid, currency, culture),
            Detail: refundedAndNet,
            ToolTip: notes,
            Failed: false);
    }

    /// <summary>
    /// A failed tile stays visible with no tooltip, and Failed is true.
    /// </summary>
    private static PaidSummaryTile Failed(string label, string value, string? detail) =>
        new(true, label, value, Detail: detail, ToolTip: null, Failed: true);

    /// <summary>
    ///     The tile's tooltip lines: refund counts, orders left out for another currency,
    ///     and the self-scope note; <see langword="null" /> when there is none.
    /// </summary>
    private static string? NoteFor(
        AccountPaymentSummaryResponse data,
        bool selfScoped,
        Func<string, string> text,
        CultureInfo culture)
    {
        var notes = new List<string>();
        // One line covers both counts when either is above zero. For example, 2 full and 0 partial
        // still prints "2, 0" into the template.
        if (data.FullyRefundedOrders > 0 || data.PartiallyRefundedOrders > 0)
        {
            notes.Add(string.Format(culture, text(LocalizationKeys.ClaimArea.PaidSummaryRefundCounts),
                data.FullyRefundedOrders, data.PartiallyRefundedOrders));
        }

        // Orders in another currency are left out of the totals and only counted here.
        if (data.ExcludedOtherCurrencyOrders > 0)
        {
            notes.Add(string.Format(culture, text(LocalizationKeys.ClaimArea.PaidSummaryOtherCurrency),
                data.ExcludedOtherCurrencyOrders));
        }

        if (selfScoped)
        {
            notes.Add(text(LocalizationKeys.ClaimArea.PaidSummarySelfNote));
        }

        // Lines are joined with the platform newline. Null, not an empty string, means the tile
        // has no tooltip.
        return notes.Count != 0 ? string.Join(Environment.NewLine, notes) : null;
    }
}
