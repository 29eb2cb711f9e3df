namespace IxveLor.Infrastructure.Wpf.ViewModels;

using System.Globalization;
using IxveLor.Contracts.Billing;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

/// <summary>
/// Pure policy for the Developer cabinet's money: what blocks a payout, what counts as a sale, and
/// the way a product's figures are written down. Kept off the page so each can be checked
/// on its own.
/// </summary>
public static class DeveloperMoney
{
  /// <summary>
  /// The reason a payout is blocked, <see cref="PayoutBlockReason.None"/> where nothing holds it
  /// back. A code the cabinet doesn't know, or a block the service gives no code for, reads as
  /// <see cref="PayoutBlockReason.Unknown"/>.
  /// </summary>
  public static PayoutBlockReason PayoutBlock( FinanceSummaryResponseDto summary)
  {
    ArgumentNullException.ThrowIfNull( summary);
    // Codes are compared exactly, so a code differing only in case falls through to Unknown.
    string code = summary.PayoutBlockCode;
    return code switch
    {
      PayoutBlockCodes.KycMissing => PayoutBlockReason.KycMissing,
      PayoutBlockCodes.PendingPayout => PayoutBlockReason.PendingPayout,
      PayoutBlockCodes.InsufficientFunds => PayoutBlockReason.NoFunds,
      PayoutBlockCodes.BelowMinimum => PayoutBlockReason.BelowMinimum,
      null => summary.CanRequestPayout ? PayoutBlockReason.None : PayoutBlockReason.Unknown,
      _ => PayoutBlockReason.Unknown
    };
  }

  /// <summary>
  /// What a summary lets the cabinet say the member owes, null where there is nothing — a zero
  /// in that place would be a line owing nothing.
  /// </summary>
  public static decimal? DebtToShow( FinanceSummaryResponseDto summary)
  {
    ArgumentNullException.ThrowIfNull( summary);
    // Zero and negative debts give null, so no line with nothing owed appears.
    return summary.Debt is { } debt && debt > 0 ? debt : null;
  }

  /// <summary>Whether a transaction counts as a sale: paid, or paid and since refunded.</summary>
  public static bool IsSale( string status) => status == PaymentOrderStatus.Paid || status == PaymentOrderStatus.Refunded;

  /// <summary>Whether a sale has been given back: paid for and since refunded.</summary>
  public static bool IsRefundedSale( string status) => status == PaymentOrderStatus.Refunded;

  /// <summary>The chart's kind for a transaction type; any other type reads as unknown.</summary>
  public static SaleKind SaleKindOf( string type) => type switch
  {
    FinanceTransactionTypes.Sale => SaleKind.Purchase,
    FinanceTransactionTypes.Subscription => SaleKind.Subscription,
    FinanceTransactionTypes.Renewal => SaleKind.Renewal,
    FinanceTransactionTypes.Upgrade => SaleKind.Upgrade,
    _ => SaleKind.Unknown
  };

  /// <summary>The moment a sale took place: when it finished where it did, when it was begun where it had not.</summary>
  public static DateTime SaleDate( StudioTransactionResponseDto sale)
  {
    ArgumentNullException.ThrowIfNull( sale);
    // CreatedAt is used only while CompletedAt is null.
    return sale.CompletedAt ?? sale.CreatedAt;
  }

  /// <summary>How many times a product has been installed, a placeholder where there is no product.</summary>
  public static string InstallsText( DeveloperProductListItem product) => product == null ? Loc.GlobalTGbJewwZaS : product.TotalDownloads.ToString( Loc.GlobalHeAMi5M8kb, CultureInfo.CurrentCulture);

  /// <summary>The average of a product's reviews, a placeholder until there is at least one review.</summary>
  public static string RatingText( DeveloperProductListItem product)
  {
    if (product == null || product.ReviewCount <= 0)
    {
      return Loc.GlobalTGbJewwZaS;
    }

    // The star prefix is joined ahead of the formatted average; the average is written only once
    // ReviewCount is above zero, so an unrated product never shows a zero.
    return Loc.BinRuntimeStarSpace_OgIGWONH8Dbm + product.AverageRating.ToString( Loc.GlobalLFLxmG3u8h, CultureInfo.CurrentCulture);
  }
}
