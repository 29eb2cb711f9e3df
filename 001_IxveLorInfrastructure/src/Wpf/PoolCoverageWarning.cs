using System.Windows;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.ViewModels;
using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Перед переходом к оплате предупреждает о пуле, который уже покрывает выбранный
/// продукт и тариф, и спрашивает, покупать ли всё равно.
/// </summary>
public static class PoolCoverageWarning
{
    /// <summary>AutomationId окна предупреждения.</summary>
    public const string AutomationId = "User_PoolCoverageWarning";

    /// <summary>
    /// true — покупать: покрывающего пула нет или пользователь подтвердил покупку.
    /// </summary>
    public static async Task<bool> ConfirmPurchaseAsync(Window? owner, Guid productId, string planTier,
        CancellationToken ct = default)
    {
        // TryGetService may return null; how a null client is handled is left to
        // FindCoveringAsync.
        var api = AppBootstrapper.TryGetService<PoolSubscriptionApiClient>();
        var coverage = await PoolCoverageCheck.FindCoveringAsync(api, productId, planTier, ct);

        // The dialog appears only when a covering pool is found; with no coverage the purchase
        // goes ahead without asking.
        return coverage is null || Ask(owner, coverage);
    }

    /// <summary>
    /// То же по выбранному тарифу подписки: продукт определяется по тарифу; если он не
    /// определён, покупка не задерживается.
    /// </summary>
    public static async Task<bool> ConfirmPlanPurchaseAsync(Window? owner, Guid subscribedPlanId, string planTier,
        CancellationToken ct = default)
    {
        var api = AppBootstrapper.TryGetService<LicenseApiClient>();
        var resolved = await PoolCoverageCheck.ProductOfPlanAsync(api, subscribedPlanId, ct);
        // If the plan's product cannot be found, the purchase is not blocked.
        if (resolved is null) return true;
        var product = resolved.Value;

        return await ConfirmPurchaseAsync(owner, product, planTier, ct);
    }

    public static string Message(PoolCoverage coverage)
    {
        ArgumentNullException.ThrowIfNull(coverage);

        var loc = LocalizationService.Instance;
        // A blank pool name is shown as the localized no-data text rather than an empty slot.
        var pool = string.IsNullOrWhiteSpace(coverage.PoolName) ? loc["Common_NoData"] : coverage.PoolName;
        // If there is no localized name for the tier, the raw tier name is used.
        var tier = ReviewAtReviewText.TryTierName(coverage.Tier.ToString(), out var tierName)
            ? tierName
            : coverage.Tier.ToString();

        // Two message formats are used, with and without a date; the date is shown as a Moscow
        // date.
        return coverage.CoveredUntilUtc is { } until
            ? loc.GetString("PoolCoverage_MessageFmt", pool, tier, SubscriptionDates.MoscowDate(until))
            : loc.GetString("PoolCoverage_MessageNoDateFmt", pool, tier);
    }

    private static bool Ask(Window? owner, PoolCoverage coverage)
    {
        var loc = LocalizationService.Instance;

        // Cancel is the default button, so pressing Enter does not buy; only an explicit Yes
        // returns true.
        return ThemedMessageDialog.Show(Message(coverage), loc["PoolCoverage_Title"],
            MessageBoxButton.YesNo, MessageBoxImage.Warning, owner,
            AutomationId, loc["PoolCoverage_BuyAnyway"], loc["Common_Cancel"], dangerous: true)
            == MessageBoxResult.Yes;
    }
}
