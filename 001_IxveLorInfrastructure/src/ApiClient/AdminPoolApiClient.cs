/*
 * Wraps three admin pool endpoints around a shared IxveLorApiClient. Each method builds a route
 * from its Guid arguments and hands it to GetAsync or PostAsync along with the caller's
 * cancellation token. The two POST methods log one info line and send a small request body. The
 * listing method sends no body and puts its filters in the query string instead. Every result
 * comes back in the ApiResponse wrapper unchanged, so the caller handles success or failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for admin pool management.
    /// </summary>
    public class AdminPoolApiClient
    {
        private readonly IxveLorApiClient _apiClient;
        private readonly ILogger _logger;

        public AdminPoolApiClient(IxveLorApiClient apiClient)
        {
            // A null client fails here at construction, not later on the first request.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            // The logger comes from the default factory and is not passed in.
            _logger = LoggerFactory.Default.CreateLogger<AdminPoolApiClient>();
        }

        /// <summary>
        /// POST /api/admin/pools/studios/{id}/pool-enabled — enable/disable pool for studio.
        /// </summary>
        public virtual async Task<ApiResponse<PoolOperationResultDto>> SetPoolEnabledAsync(
            Guid studioId, bool enabled, string? reason, CancellationToken ct = default)
        {
            // Only the flag and studio id are logged, not the reason text.
            _logger.Info($"Set pool-enabled={enabled} for studio {studioId}");
            return await _apiClient.PostAsync<PoolOperationResultDto>(
                $"/api/admin/pools/studios/{studioId}/pool-enabled",
                new SetPoolEnabledRequest { Enabled = enabled, Reason = reason },
                ct);
        }

        /// <summary>
        /// GET /api/admin/pools/studios/{id}/subscriptions — list pool subscriptions for studio.
        /// </summary>
        public virtual async Task<ApiResponse<PagedPoolSubscriptionsDto>> GetSubscriptionsAsync(
            Guid studioId,
            string? status = null,
            int page = 1,
            int pageSize = 20,
            CancellationToken ct = default)
        {
            // Page and pageSize are sent exactly as given, with no range check; the defaults
            // produce ?page=1&pageSize=20.
            var query = $"/api/admin/pools/studios/{studioId}/subscriptions?page={page}&pageSize={pageSize}";
            // A null or empty status leaves the filter out altogether; any other value is appended
            // as given.
            if (!string.IsNullOrEmpty(status))
            {
                query += $"&status={status}";
            }

            return await _apiClient.GetAsync<PagedPoolSubscriptionsDto>(query, ct);
        }

        /// <summary>
        /// POST /api/admin/pools/{id}/accounts/{accountId}/cancel — admin cancels a
        /// pool subscription. A pool subscription
        /// has its own bulk cancel endpoint — it is NOT the personal admin cancel one.
        /// </summary>
        public virtual async Task<ApiResponse<AdminCancelPoolSubscriptionResponseDto>> CancelSubscriptionAsync(
            Guid poolId,
            Guid accountId,
            string reason,
            CancellationToken ct = default)
        {
            // The reason is not logged, only the pool and account ids.
            _logger.Info($"Cancel pool subscription: pool={poolId}, account={accountId}");
            return await _apiClient.PostAsync<AdminCancelPoolSubscriptionResponseDto>(
                $"/api/admin/pools/{poolId}/accounts/{accountId}/cancel",
                new AdminCancelPoolSubscriptionRequestDto { Reason = reason },
                ct);
        }
    }
}
