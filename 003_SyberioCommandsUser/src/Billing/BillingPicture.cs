using IxveLor.Contracts.Billing;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Billing;

/// <summary>
/// The Billing screen's pure rules: which licences count as owned outright, the order type label,
/// the receipt-or-pay cell of an order row and the server status a history filter asks for.
/// </summary>
public static class BillingPicture
{
    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>A licence the account holds outside any subscription: bought outright, or on trial.</summary>
    public sealed record OwnedLicenseRow(
        Guid LicenseId,
        Guid ProductId,
        OwnedLicenseKind Kind,
        string ProductName,
        string? ProductIconUrl,
        DateTime? Until,
        string PlanTier,
        int? DaysLeft);

    /// <summary>
    /// Running trials (until the trial end) and perpetual licences (until the end of their
    /// updates), by product name; subscriptions and ended trials are left out.
    /// </summary>
    public static IReadOnlyList<OwnedLicenseRow> OwnedLicenses(IEnumerable<UserLicenseDto> licenses)
    {
        ArgumentNullException.ThrowIfNull(licenses);
        var rows = new List<OwnedLicenseRow>();
        foreach (var l in licenses)
        {
            if (l is null) continue;
            if (l.IsTrial)
            {
                if (l.IsExpired) continue;
                rows.Add(new OwnedLicenseRow(l.LicenseId, l.ProductId, OwnedLicenseKind.Trial, l.ProductName,
                    l.ProductIconUrl, l.TrialExpiresAt ?? l.ExpiresAt, l.PlanTier ?? string.Empty, l.TrialDaysRemaining ?? l.DaysRemaining));
            }
            else if (string.Equals(l.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase))
            {
                rows.Add(new OwnedLicenseRow(l.LicenseId, l.ProductId, OwnedLicenseKind.Perpetual, l.ProductName,
                    l.ProductIconUrl, l.MaintenanceExpiresAt, l.PlanTier ?? string.Empty, l.MaintenanceDaysRemaining));
            }
        }

        return rows.OrderBy(r => r.ProductName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Order types are matched case-sensitively; an unknown type is shown as sent.</summary>
    public static string OrderTypeLabel(string? orderType) => orderType switch
    {
        "Purchase" => Loc["Order_TypePurchase"],
        "Subscription" => Loc["Order_TypeSubscription"],
        "Renewal" => Loc["Order_TypeRenewal"],
        "Maintenance" => Loc["Order_TypeMaintenance"],
        "Upgrade" => Loc["Order_TypeUpgrade"],
        "AddSeats" => Loc["Order_TypeAddSeats"],
        _ => orderType ?? string.Empty
    };

    /// <summary>A receipt wins over a pending payment link; with neither the row shows a dash.</summary>
    public static ReceiptCell ReceiptCellFor(string? receiptUrl, string? resumePaymentUrl)
        => !string.IsNullOrWhiteSpace(receiptUrl) ? ReceiptCell.Receipt
            : !string.IsNullOrWhiteSpace(resumePaymentUrl) ? ReceiptCell.Pay
            : ReceiptCell.None;

    /// <summary>The order status the history asks the server for; null lists every order.</summary>
    public static string? StatusFor(PaymentHistoryFilter filter) => filter switch
    {
        PaymentHistoryFilter.AwaitingPayment => "Pending",
        PaymentHistoryFilter.Refunds => PaymentOrderStatus.Refunded,
        PaymentHistoryFilter.Paid => PaymentOrderStatus.Paid,
        _ => null
    };
}
