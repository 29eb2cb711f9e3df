namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// A new order (POST /api/billing/pay), also the input of a promo-code preview.
/// </summary>
public class PaymentCreateOrderRequest
{
    public Guid ProductId { get; set; }
    public Guid PlanId { get; set; }
    public Guid? LicenseId { get; set; }
    /// <summary>"Purchase", "Renewal", "AddSeats", "Maintenance", ...</summary>
    public string Type { get; set; } = "Purchase";
    public int Quantity { get; set; } = 1;
    public string? SubscriptionPeriod { get; set; }
    public string? Currency { get; set; }
    public string? PromoCode { get; set; }
    public string? IdempotencyKey { get; set; }
}

/// <summary>
/// The order the server created and the amount it will charge.
/// </summary>
public class PaymentCreateOrderResponse
{
    public Guid OrderId { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }
    public string? Status { get; set; }
}

/// <summary>
/// What a promo code would do to the order; <see cref="Valid"/> false with the refusal otherwise.
/// </summary>
public class PaymentPromoPreviewResponse
{
    public bool Valid { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public decimal BaseAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal FinalAmount { get; set; }
    public string? Currency { get; set; }
}

/// <summary>
/// Starts the provider transaction of an order.
/// </summary>
public class PaymentInitiatePaymentRequest
{
    public string Provider { get; set; } = "default";
    public string? ReturnUrl { get; set; }
    public bool PersonalDataConsentGiven { get; set; }
}

/// <summary>
/// The provider page where the payment is confirmed.
/// </summary>
public class PaymentInitiatePaymentResponse
{
    public string? ConfirmationUrl { get; set; }
    public string? PaymentId { get; set; }
}

/// <summary>
/// State of an order (GET /api/billing/orders/{id}).
/// </summary>
public class PaymentOrderStatusResponse
{
    public Guid OrderId { get; set; }
    public string? Status { get; set; }
    public decimal Amount { get; set; }
    public string? Currency { get; set; }
    public Guid? ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? PlanName { get; set; }
    public string? ConfirmationUrl { get; set; }
    public string? FailureReason { get; set; }
    public string? FailureReasonCode { get; set; }
    /// <summary>Country of the card issuer, when the provider reported it (refusals by country).</summary>
    public string? IssuerCountry { get; set; }
    /// <summary>Until when the provider's checkout page takes the payment.</summary>
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// Order statuses that end the wait for a payment, in the PascalCase form <c>EnumWireFormat.PascalCase</c> gives;
/// a paid order (<see cref="IxveLor.Contracts.Billing.PaymentOrderStatus.Paid"/>) is still waited on until its access is granted (Completed).
/// </summary>
public static class PaymentStatuses
{
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string Cancelled = IxveLor.Contracts.Billing.PaymentOrderStatus.Cancelled;
    public const string Expired = "Expired";
    public const string Refunded = IxveLor.Contracts.Billing.PaymentOrderStatus.Refunded;
    public const string Superseded = "Superseded";
}

/// <summary>
/// One order of the account's purchase history.
/// </summary>
public class PaymentOrderItem
{
    public Guid OrderId { get; set; }
    public Guid? ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? PlanName { get; set; }
    public string? OrderType { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "RUB";
    public int Quantity { get; set; }
    public string? SubscriptionPeriod { get; set; }
    public string? PaymentMethod { get; set; }
    public string? CardLast4 { get; set; }
    public string? PromoCode { get; set; }
    public decimal? DiscountAmount { get; set; }
    public string? CustomerEmail { get; set; }
    public string? ReceiptUrl { get; set; }
    public string? PaymentUrl { get; set; }
    public bool CanRefund { get; set; }
    public bool CanRequestRefund { get; set; }
    public string? RefundDeadline { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// Outcome of a refund request: refunded at once, or sent for review.
/// </summary>
public class PaymentRefundResponse
{
    public string? Type { get; set; }
    public string? Message { get; set; }
}
