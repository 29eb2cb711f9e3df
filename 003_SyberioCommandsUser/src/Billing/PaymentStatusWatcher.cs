using System.Windows;
using IxveLor.Contracts.Serialization;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Billing;

/// <summary>
/// Watches one hosted-page order until the backend reports a terminal
/// payment status.
///
/// The polling loop talks to the backend only through
/// <see cref="PaymentWatchSeams"/>, so the state machine can be tested
/// directly with fake seams. The factory functions wire the real payment
/// client and the license-cache side effects.
/// </summary>
public sealed class PaymentStatusWatcher
{
    /// <summary>How frequently the payment is re-checked while it is open.</summary>
    public static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(3);

    /// <summary>Overall polling ceiling, after which the window gives up.</summary>
    public static readonly TimeSpan PollingTimeout = TimeSpan.FromMinutes(5);

    // Upper bound for the polling timeout derived from an order's expiry,
    // and the slack added after that expiry so a late confirmation still lands.
    private static readonly TimeSpan MaxExpiryTimeout = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan ExpiryGrace = TimeSpan.FromSeconds(10);

    /// <summary>The first poll that asks the backend to sync with the provider.</summary>
    private const int FirstSyncPoll = 5;

    /// <summary>After <see cref="FirstSyncPoll"/>, every n-th poll syncs.</summary>
    private const int SyncEveryNthPoll = 3;

    private readonly PaymentWatchSeams _seams;

    public PaymentStatusWatcher(PaymentWatchSeams seams)
    {
        _seams = seams ?? throw new ArgumentNullException(nameof(seams));
    }

    private static LocalizationService Loc() => LocalizationService.Instance;

    /// <summary>
    /// Builds a watcher for a payment window that also offers maintenance
    /// once a purchased plan completes.
    /// </summary>
    public static PaymentStatusWatcher ForWindow(
        PaymentApiClient paymentClient,
        CatalogApiClient catalogClient)
    {
        // The maintenance seam is set only here; ForPaymentWindow leaves it unset.
        var seams = BuildSeams(paymentClient);
        seams.OfferMaintenanceAsync = (productId, purchasedPlanId) =>
            ActivationOfferAsync(catalogClient, productId, purchasedPlanId);
        return new PaymentStatusWatcher(seams);
    }

    /// <summary>
    /// Builds a watcher whose seams use the payment client and the
    /// license-cache invalidation side effects.
    /// </summary>
    public static PaymentStatusWatcher ForPaymentWindow(PaymentApiClient paymentClient)
    {
        return new PaymentStatusWatcher(BuildSeams(paymentClient));
    }

    private static PaymentWatchSeams BuildSeams(PaymentApiClient paymentClient)
    {
        ArgumentNullException.ThrowIfNull(paymentClient);
        return new PaymentWatchSeams
        {
            GetStatusAsync = (orderId, token) => paymentClient.GetOrderStatusAsync(orderId, token),
            SyncStatusAsync = (orderId, token) => paymentClient.SyncOrderStatusAsync(orderId, token),
            InvalidateProductLicense = InvalidateProductLicenseCache,
            InvalidatePoolLicensesAsync = InvalidatePoolLicensesAfterPaymentAsync,
        };
    }

    /// <summary>
    /// Starts polling <paramref name="orderId"/> and reports progress through
    /// <paramref name="view"/>, stopping on a terminal status, a failed status
    /// query or cancellation of <paramref name="pollingCts"/>.
    ///
    /// <paramref name="purchasedPlanId"/> triggers the post-activation
    /// maintenance offer once an order for a product completes.
    /// </summary>
    public async Task WatchAsync(
        Guid orderId,
        Guid? purchasedPlanId,
        IPaymentStatusView view,
        CancellationTokenSource pollingCts)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(pollingCts);

        // Cancellation of the source also covers the shortened timeout, because the timeout is
        // applied through the same source.
        var pollerCancel = pollingCts.Token;
        var pollCount = 0;
        // The expiry is applied once per watch, from the first status that carries one, so a later
        // different ExpiresAt never moves the deadline again.
        var nativeExpiryApplied = false;

        try
        {
            while (!pollerCancel.IsCancellationRequested)
            {
                // The count starts at 1, so polls 1 to 4 read plainly and polls 5, 8, 11 and so on
                // sync; the count only grows, and on a long wait it could overflow only after far
                // more polls than the timeout allows.
                pollCount++;

                // Plain status reads first; from the fifth poll on, every
                // third one asks the backend to sync with the provider.
                var result = pollCount < FirstSyncPoll || (pollCount - FirstSyncPoll) % SyncEveryNthPoll != 0
                    ? await _seams.GetStatusAsync(orderId, pollerCancel)
                    : await _seams.SyncStatusAsync(orderId, pollerCancel);

                // A failed query or an empty payload ends the watch at once instead of retrying,
                // so one backend error stops polling for good.
                if (!result.IsSuccess || result.Data is null)
                {
                    view.ShowTerminalProblem(
                        Loc()[LocalizationKeys.ShellOrderFailedTitle],
                        Loc()[LocalizationKeys.ShellOrderStatusUnavailable]);
                    return;
                }

                var paymentStatus = result.Data;
                if (!nativeExpiryApplied && paymentStatus.ExpiresAt is { } expiresAt)
                {
                    // The backend checkout deadline bounds the wait: the
                    // linked token is shortened to expires_at plus a short
                    // grace, capped at MaxExpiryTimeout.
                    nativeExpiryApplied = true;

                    // Example: expiry 4 minutes ahead gives 4:10 of wait; expiry 30 minutes ahead
                    // is cut to 20 minutes. An expiry already more than ten seconds past gives a
                    // non-positive value, and the current timeout is left as it is.
                    var remaining = expiresAt - _seams.UtcNow() + ExpiryGrace;
                    if (remaining > TimeSpan.Zero)
                    {
                        _seams.AdjustTimeout(
                            pollingCts,
                            remaining < MaxExpiryTimeout ? remaining : MaxExpiryTimeout);
                    }
                }

                view.ShowOrderStatus(paymentStatus);

                // Statuses are compared as PascalCase strings, so the wire form must be normalized
                // before the terminal check or no terminal status would match.
                var status = EnumWireFormat.PascalCase(paymentStatus.Status);
                if (IsTerminalStatus(status))
                {
                    // Terminal states other than Completed stop polling with no cache side
                    // effects.
                    if (status == PaymentStatuses.Completed)
                    {
                        // A completed order for a product invalidates that
                        // product's cached license; without a product ID the
                        // order was a subscription, so only the cached pool
                        // licenses are cleared.
                        if (paymentStatus.ProductId is { } completedProductId)
                        {
                            // The product cache is cleared before the offer is awaited, so a slow
                            // or failing offer never leaves a stale license behind.
                            _seams.InvalidateProductLicense(completedProductId);

                            if (purchasedPlanId is { } planId)
                            {
                                // The offer is only made for product orders and only when the
                                // caller passed a plan ID; a subscription order never offers
                                // maintenance.
                                await _seams.OfferMaintenanceAsync(completedProductId, planId);
                            }
                        }
                        else
                        {
                            await _seams.InvalidatePoolLicensesAsync();
                        }
                    }

                    return;
                }

                // Show the confirmation URL so the user has a way to
                // re-open the payment page.
                view.ShowConfirmationUrl(paymentStatus.ConfirmationUrl);

                // Cancellation during the delay surfaces as OperationCanceledException and reaches
                // the wait-ended message below.
                await _seams.Delay(PollingInterval, pollerCancel);
            }
        }
        catch (OperationCanceledException)
        {
            // The caller cancelled polling (dialog closed / timeout).
            view.ShowTerminalProblem(
                Loc()[LocalizationKeys.ShellOrderWaitEndedTitle],
                Loc()[LocalizationKeys.ShellOrderFailedCancelled]);
        }
        catch (Exception ex)
        {
            // Unexpected failure: leave a FailureFunnel breadcrumb and say so
            // instead of rendering a raw .NET exception.
            FailureFunnel.Record(ex, FailureCodes.UiShellFailureHandled, LogCategory.UiIntegration);
            // The exception message is shown inside a localized format, so the raw exception text
            // still reaches the user.
            view.ShowTerminalProblem(
                Loc()[LocalizationKeys.ShellOrderFailedTitle],
                string.Format(Loc()[LocalizationKeys.ShellOrderStatusProblemFormat], ex.Message));
        }
    }

    /// <summary>
    /// Terminal statuses stop polling: there is nothing further to watch.
    /// </summary>
    public static bool IsTerminalStatus(string status) =>
        status == PaymentStatuses.Completed
        || status == PaymentStatuses.Failed
        || status == PaymentStatuses.Cancelled
        || status == PaymentStatuses.Expired
        || status == PaymentStatuses.Refunded
        || status == PaymentStatuses.Superseded;

    /// <summary>
    /// Shows the maintenance offer for a completed purchased plan, if one is
    /// available. Failures are recorded and never surface to the user.
    /// </summary>
    private static async Task ActivationOfferAsync(
        CatalogApiClient catalogClient,
        Guid productId,
        Guid purchasedPlanId)
    {
        try
        {
            var text = await MaintenanceOfferTextAsync(catalogClient, productId, purchasedPlanId);
            // A null text means nothing definitive is known, so no dialog is shown and nothing is
            // recorded.
            if (text is null)
            {
                return;
            }

            // This is a modal dialog, so the polling loop that awaits the offer does not return
            // until the user closes it. The plain (test) build has no WPF and shows nothing.
#if WINDOWS
            ThemedMessageDialog.Show(
                text,
                Loc()[LocalizationKeys.AppName],
                MessageBoxButton.OK,
                MessageBoxImage.Information);
#endif
        }
        catch (Exception ex)
        {
            // Any failure, including one from the dialog, is swallowed here so that a finished
            // payment is never reported as failed.
            FailureFunnel.Record(ex, FailureCodes.PaymentMaintenanceOfferFailed, LogCategory.UiIntegration);
        }
    }

    /// <summary>
    /// Resolves the plan's current yearly maintenance price and composes the
    /// offer sentence.
    ///
    /// Returns null when nothing definitive is known (null client, failed
    /// fetch, plan absent, or no price listed).
    /// </summary>
    public static async Task<string?> MaintenanceOfferTextAsync(
        CatalogApiClient? catalogClient,
        Guid       productId,
        Guid       purchasedPlanId)
    {
        if (catalogClient is null)
        {
            return null;
        }

        var plansResult = await catalogClient.GetProductPlansAsync(productId);
        if (!plansResult.IsSuccess || plansResult.Data is null)
        {
            return null;
        }
        // Only the plan the user bought is looked up; when the catalog no longer lists it, no
        // offer is made.
        var plan = plansResult.Data.FirstOrDefault(p => p.PlanId == purchasedPlanId);
        // A price of zero counts as no offer, the same as a missing price.
        if (plan is null || plan.MaintenanceYearlyPrice is null or 0m)
        {
            return null;
        }
        return string.Format(
            Loc()[LocalizationKeys.ActivateMaintenanceOfferTextFormat],
            plan.Name,
            MoneyText.Number(plan.MaintenanceYearlyPrice.Value));
    }

    /// <summary>
    /// Follow-through for a direct single-product purchase.
    ///
    /// Once the backend marks the order completed, the license cache is
    /// stale. Clear it in-process first, then ask IxvelorPlatform to clear
    /// its own process cache via named pipe.
    /// </summary>
    private static void InvalidateProductLicenseCache(Guid productId)
    {
        try
        {
            // A local failure is recorded and does not stop the platform host from being told.
            LicenseCacheInvalidator.InvalidateByProductId(productId);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureCodes.PaymentProductCacheInvalidationFailed, LogCategory.UiIntegration);
        }

        // This runs fire-and-forget, so an unavailable pipe cannot delay the completed-payment
        // flow; its failures are only recorded.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // A new pipe client is used per call and disposed when the call ends.
                using var licenseIpcClient = new LicenseIpcClient();
                await licenseIpcClient.InvalidateCacheByProductIdAsync(productId);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, FailureCodes.PaymentProductCacheInvalidationFailed, LogCategory.UiIntegration);
            }
        });
    }

    /// <summary>
    /// Subscription cache invalidation: clears the in-process license cache,
    /// then asks IxvelorPlatform's process-wide cache to forget each pool
    /// entitlement's product.
    /// </summary>
    private static async Task InvalidatePoolLicensesAfterPaymentAsync()
    {
        try
        {
            // The whole local cache is cleared, since it is not known which pool products changed.
            LicenseCacheInvalidator.ClearAll();
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureCodes.PaymentPoolCacheInvalidationFailed, LogCategory.UiIntegration);
        }

        // Without a registered pool client only the local cache is cleared and the platform host
        // is not told.
        var poolClient = AppBootstrapper.TryGetService<PoolSubscriptionApiClient>();
        if (poolClient is null)
        {
            return;
        }

        try
        {
            var result = await poolClient.GetStatusAsync();
            if (!result.IsSuccess || result.Data is null || result.Data.PoolEntitlements.Count == 0)
            {
                return;
            }

            using var licenseIpcClient = new LicenseIpcClient();
            // The products are invalidated one after another, each request on its own connection; the
            // first failure stops the rest and is recorded.
            foreach (var entitlement in result.Data.PoolEntitlements)
            {
                await licenseIpcClient.InvalidateCacheByProductIdAsync(entitlement.ProductId);
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureCodes.PaymentPoolCacheInvalidationFailed, LogCategory.UiIntegration);
        }
    }
}
