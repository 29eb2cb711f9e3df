using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for pool subscription management.
    /// All endpoints require JWT authentication (client role).
    /// </summary>
    
    public class PoolSubscriptionApiClient
    {
        private readonly IxveLorApiClient _apiClient;
        private readonly ILogger _logger;

        public PoolSubscriptionApiClient(IxveLorApiClient apiClient)
        {
            // The wrapped client is required, so a missing one fails here at construction and not
            // on the first request.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LoggerFactory.Default.CreateLogger<PoolSubscriptionApiClient>();
        }

        /// <summary>
        /// GET /api/user/pool-subscription — subscription status for the account.
        /// </summary>
        public virtual async Task<ApiResponse<PoolSubscriptionStatusDto>> GetStatusAsync(CancellationToken ct = default)
        {
            _logger.Debug("Getting pool subscription status");
            return await _apiClient.GetAsync<PoolSubscriptionStatusDto>(
                "/api/user/pool-subscription",
                ct);
        }

        /// <summary>
        /// GET /api/user/pool-subscription/plans?poolId=... — available plans for pool.
        /// </summary>
        public virtual async Task<ApiResponse<PoolPlanClientDto[]>> GetPlansAsync(
            Guid poolId, CancellationToken ct = default)
        {
            _logger.Debug($"Getting pool plans for {poolId}");
            return await _apiClient.GetAsync<PoolPlanClientDto[]>(
                $"/api/user/pool-subscription/plans?poolId={poolId}",
                ct);
        }

        /// <summary>
        /// GET /api/user/pool-subscription/covered-products?poolId=... — pool grants every product of the same StudioId.
        /// </summary>
        public virtual async Task<ApiResponse<PoolCoveredProductClientDto[]>> GetCoveredProductsAsync(
            Guid poolId, CancellationToken ct = default)
        {
            _logger.Debug($"Getting pool covered products for {poolId}");
            return await _apiClient.GetAsync<PoolCoveredProductClientDto[]>(
                $"/api/user/pool-subscription/covered-products?poolId={poolId}",
                ct);
        }

        /// <summary>
        /// POST /api/user/pool-subscription/purchase — create pool subscription.
        /// </summary>
        public virtual async Task<ApiResponse<ChangePlanResultDto>> PurchaseAsync(
            PoolPurchaseRequest request, CancellationToken ct = default)
        {
            _logger.Info($"Purchasing pool subscription: {request.PoolId}");
            // The request is posted first and the cache is cleared only after it succeeds, so a
            // failed purchase leaves cached licence state untouched.
            return await InvalidatingAsync(_apiClient.PostAsync<ChangePlanResultDto>(
                "/api/user/pool-subscription/purchase",
                request,
                ct));
        }

        /// <summary>
        /// POST /api/user/pool-subscription/change — change pool tier.
        /// </summary>
        public virtual async Task<ApiResponse<ChangePlanResultDto>> ChangePlanAsync(
            PoolChangePlanRequest request, CancellationToken ct = default)
        {
            _logger.Info($"Changing pool plan: {request.PoolId} → {request.NewPoolPlanId}");
            // A successful tier change clears the licence cache, so the next plan query reflects
            // the new tier.
            return await InvalidatingAsync(_apiClient.PostAsync<ChangePlanResultDto>(
                "/api/user/pool-subscription/change",
                request,
                ct));
        }

        /// <summary>
        /// POST /api/user/pool-subscription/cancel-pending-change — cancel pending tier change.
        /// </summary>
        public virtual async Task<ApiResponse<PoolOperationResultDto>> CancelPendingChangeAsync(
            Guid poolId, CancellationToken ct = default)
        {
            _logger.Info($"Canceling pending pool plan change: {poolId}");
            // This call does not clear the licence cache, even on success.
            return await _apiClient.PostAsync<PoolOperationResultDto>(
                "/api/user/pool-subscription/cancel-pending-change",
                new CancelPendingPoolChangeRequest { PoolId = poolId },
                ct);
        }

        /// <summary>
        /// POST /api/user/pool-subscription/prorate-preview — preview price before plan change.
        /// </summary>
        public virtual async Task<ApiResponse<ProrationPreviewClientDto>> GetProrationPreviewAsync(
            Guid poolId, Guid newPoolPlanId, CancellationToken ct = default)
        {
            _logger.Debug($"Pool proration preview: {poolId} → {newPoolPlanId}");
            // Preview only: it changes nothing, so its result never clears the licence cache.
            return await _apiClient.PostAsync<ProrationPreviewClientDto>(
                "/api/user/pool-subscription/prorate-preview",
                new PoolProrationPreviewRequest { PoolId = poolId, NewPoolPlanId = newPoolPlanId },
                ct);
        }

        /// <summary>
        /// POST /api/user/pool-subscription/cancel — cancel pool subscription.
        /// </summary>
        public virtual async Task<ApiResponse<PoolOperationResultDto>> CancelAsync(
            CancelPoolRequest request, CancellationToken ct = default)
        {
            _logger.Info($"Cancelling pool subscription: {request.PoolId}");
            return await InvalidatingAsync(_apiClient.PostAsync<PoolOperationResultDto>(
                "/api/user/pool-subscription/cancel",
                request,
                ct));
        }

        /// <summary>
        /// POST /api/user/autopay/disable — account-wide disable stored payment method.
        /// </summary>
        public virtual async Task<ApiResponse<DisableAutopayResultClientDto>> DisableAutopayAsync(
            CancellationToken ct = default)
        {
            _logger.Info("Disabling autopay account-wide");
            // An empty dictionary is sent as the body, so the request still carries a JSON object
            // even though it has no fields.
            return await _apiClient.PostAsync<DisableAutopayResultClientDto>(
                "/api/user/autopay/disable",
                new Dictionary<string, object?>(),
                ct);
        }

        /// <summary>
        /// POST /api/user/pool-subscription/pay-now — invoice a past-due pool subscription's
        /// outstanding balance via Smart Order and return a payment URL.
        /// </summary>
        public virtual async Task<ApiResponse<PayNowResultClientDto>> PayNowAsync(
            Guid poolId, CancellationToken ct = default)
        {
            _logger.Info($"Paying past-due pool subscription: {poolId}");
            // Pay-now does not clear the licence cache, even on success.
            return await _apiClient.PostAsync<PayNowResultClientDto>(
                "/api/user/pool-subscription/pay-now",
                new PoolPayNowRequest { PoolId = poolId },
                ct);
        }

        /// <summary>
        /// POST /api/user/pool-subscription/resume — remove pending cancellation.
        /// </summary>
        public virtual async Task<ApiResponse<PoolOperationResultDto>> ResumeAsync(
            Guid poolId, CancellationToken ct = default)
        {
            _logger.Info($"Resuming pool subscription: {poolId}");
            // A successful resume clears the licence cache, like purchase, change and cancel.
            return await InvalidatingAsync(_apiClient.PostAsync<PoolOperationResultDto>(
                "/api/user/pool-subscription/resume",
                new ResumePoolRequest { PoolId = poolId },
                ct));
        }

        /// <summary>
        /// Any mutation may have revoked or granted entitlements (pool purchase, plan change,
        /// cancel, resume) — drop any cached entitlement state on success so the UI's next
        /// plan query isn't answered from it (fix 3-R3.4).
        /// No-op on failure: the server state is unchanged, so the cache is still accurate.
        /// </summary>
        private static async Task<ApiResponse<T>> InvalidatingAsync<T>(Task<ApiResponse<T>> call)
        {
            // The call is already running when it is passed in, so only its result is awaited
            // here; ConfigureAwait(false) keeps the continuation off the caller's context.
            var result = await call.ConfigureAwait(false);
            if (result.IsSuccess)
            {
                // This runs only when the response reports success, once per successful call.
                IxveLor.Infrastructure.Licensing.LicenseCacheInvalidator.ClearAll();
            }
            return result;
        }
    }
}
