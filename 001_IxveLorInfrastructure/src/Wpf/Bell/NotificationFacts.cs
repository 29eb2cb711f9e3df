namespace IxveLor.Infrastructure.Wpf.Bell;

/// <summary>Payable types a payment notification's <c>PayableType</c> fact carries.</summary>
public static class TenderPayableTypes
{
    public const string Receivable = "Receivable";
    public const string Invoice = "Invoice";
    public const string Customer = "Customer";
    public const string Order = "Order";
    public const string Layaway = "Layaway";
    public const string Voucher = "Voucher";
    public const string GiftCard = "GiftCard";
    public const string CreditNote = "CreditNote";
    public const string Refund = "Refund";
    public const string Return = "Return";
}

/// <summary>Reasons a reopened settlement's <c>Reason</c> fact carries.</summary>
public static class BusinessReasons
{
    public const string RecordedInError = "RecordedInError";
    public const string AppAutoclose = "AppAutoclose";
}

/// <summary>The currency whose amounts the bell shows with its display spelling.</summary>
public static class CurrencyCodes
{
    /// <summary>ISO code of the cent currency, as stored.</summary>
    public const string Cent = "EUR";

    /// <summary>How the cent currency is shown next to an amount.</summary>
    public const string CentDisplay = "€";
}
