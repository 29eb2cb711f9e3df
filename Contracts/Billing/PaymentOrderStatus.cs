namespace IxveLor.Contracts.Billing;

/// <summary>
/// Statuses of a payment order, in the PascalCase form <c>EnumWireFormat.PascalCase</c> gives for
/// the wire value.
/// </summary>
public static class PaymentOrderStatus
{
    public const string Processing = "Processing";
    public const string Paid = "Paid";
    public const string PaymentIssue = "PaymentIssue";
    public const string Declined = "Declined";
    public const string ProcessingErrorRetry = "ProcessingErrorRetry";
    public const string ExpiredNoPayment = "ExpiredNoPayment";
    public const string Cancelled = "Cancelled";
    public const string Refunded = "Refunded";
    public const string EmailSent = "EmailSent";
}
