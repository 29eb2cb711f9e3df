namespace Syberio.Commands.User.Billing;

/// <summary>Места сбоев оплаты для <c>FailureFunnel.Record</c>: имя — то, что случилось.</summary>
public static class FailureCodes
{
    public const string UiShellFailureHandled = nameof(UiShellFailureHandled);
    public const string PaymentMaintenanceOfferFailed = nameof(PaymentMaintenanceOfferFailed);
    public const string PaymentProductCacheInvalidationFailed = nameof(PaymentProductCacheInvalidationFailed);
    public const string PaymentPoolCacheInvalidationFailed = nameof(PaymentPoolCacheInvalidationFailed);
}

/// <summary>Область, в которой записан сбой (<c>FailureFunnel.Record</c>).</summary>
public static class LogCategory
{
    public const string UiIntegration = nameof(UiIntegration);
}
