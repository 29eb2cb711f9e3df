namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The account's product subscription as a whole (GET /api/user/subscriptions/status).
/// </summary>
public class UserSubscriptionDto
{
    public Guid? SubscriptionId { get; set; }
    public Guid? PlanId { get; set; }
    public string? PlanName { get; set; }
    public bool IsActive { get; set; }
    public bool IsPaid { get; set; }
    public bool IsInGracePeriod { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public string? Period { get; set; }
    public decimal? Price { get; set; }
    public string? Currency { get; set; }
    public DateTime? CurrentPeriodEnd { get; set; }
    public DateTime? NextBillingDate { get; set; }
    public decimal? NextChargeAmount { get; set; }
    public bool HasSavedPaymentMethod { get; set; }
    public bool AccountHasSavedPaymentMethod { get; set; }
    public int? SubscriptionCount { get; set; }
}

/// <summary>
/// Every subscription of the account, products and bundles alike (GET /api/user/subscriptions).
/// </summary>
public class AccountSubscriptionsDto
{
    public List<AccountSubscriptionItemDto> Items { get; set; } = new();
}

/// <summary>
/// One subscription of the account; <see cref="SubjectId"/> is the product or the bundle.
/// </summary>
public class AccountSubscriptionItemDto
{
    public Guid SubscriptionId { get; set; }
    public Guid? SubjectId { get; set; }
    /// <summary>What the row is: a product subscription (<see cref="SubscriptionListKinds.Subscription"/>) or a bundle.</summary>
    public string? Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? PlanTier { get; set; }
    /// <summary>"Active", "GracePeriod", "CancelsAtPeriodEnd", ...</summary>
    public string State { get; set; } = string.Empty;
    public string? Period { get; set; }
    public decimal? PeriodAmount { get; set; }
    public string? Currency { get; set; }
    public DateTime CurrentPeriodEnd { get; set; }
    public DateTime? GracePeriodEnd { get; set; }
    public DateTime? NextBillingDate { get; set; }
    public decimal? NextChargeAmount { get; set; }
    public bool? AutoChargeAllowed { get; set; }
    /// <summary>The plan is no longer sold: the subscription runs on but cannot be changed to it again.</summary>
    public bool? WithdrawnFromSale { get; set; }
}

/// <summary>
/// Values of <see cref="AccountSubscriptionItemDto.Kind"/>.
/// </summary>
public static class SubscriptionListKinds
{
    public const string Subscription = "Subscription";
}

/// <summary>
/// A move to another plan or period.
/// </summary>
public class ChangePlanRequestDto
{
    public Guid? SubscriptionId { get; set; }
    public Guid NewPlanId { get; set; }
    public string? Period { get; set; }
    public string? ReturnUrl { get; set; }
    public bool? PersonalDataConsentGiven { get; set; }
    public string? IdempotencyKey { get; set; }
}

/// <summary>
/// Outcome of a plan change (or of a bundle purchase): applied, deferred to the period end,
/// or waiting for a payment at <see cref="PaymentUrl"/>.
/// </summary>
public class ChangePlanResultDto
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
    public bool RequiresPayment { get; set; }
    public Guid? OrderId { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }
    public string? PaymentUrl { get; set; }
    public bool AppliesAtPeriodEnd { get; set; }
}

/// <summary>
/// What a plan change would charge now.
/// </summary>
public class ProrationPreviewClientDto
{
    public decimal AmountDue { get; set; }
    public decimal? Credit { get; set; }
    public string? Currency { get; set; }
    public bool AppliesAtPeriodEnd { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Cancels a subscription now or at the end of its period.
/// </summary>
public class CancelSubscriptionRequestDto
{
    public Guid SubscriptionId { get; set; }
    public bool Immediately { get; set; }
    public string? Reason { get; set; }
}

public class CancelSubscriptionResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public DateTime? EndsAt { get; set; }
}

public class ResumeSubscriptionResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// The order a "pay now" of an overdue subscription created.
/// </summary>
public class PayNowResultClientDto
{
    public Guid OrderId { get; set; }
    public decimal Amount { get; set; }
    public string? Currency { get; set; }
    public string? PaymentUrl { get; set; }
}

/// <summary>
/// Коды отказа сервера при смене тарифа подписки (403).
/// </summary>
public static class SubscriptionErrorCodes
{
    /// <summary>Действие доступно только владельцу аккаунта (тот же код читает карточка подписки).</summary>
    public const string AccountNoAccess = "FORBIDDEN";

    /// <summary>У аккаунта нет доступа к продукту целевого тарифа.</summary>
    public const string ProductNoAccess = "PRODUCT_NO_ACCESS";
}
