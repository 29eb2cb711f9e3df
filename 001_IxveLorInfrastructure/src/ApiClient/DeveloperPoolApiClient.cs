using System;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for developer-side pool management.
    /// Tier-gated to Developer role.
    /// </summary>
    public class DeveloperPoolApiClient
    {
        private readonly IxveLorApiClient _apiClient;
        private readonly ILogger _logger;

        public DeveloperPoolApiClient(IxveLorApiClient apiClient)
        {
            // The wrapped client is required.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LoggerFactory.Default.CreateLogger<DeveloperPoolApiClient>();
        }

        /// <summary>
        /// GET /api/developer/pools — list of developer's pools.
        /// </summary>
        public virtual async Task<ApiResponse<List<PoolDto>>> GetAsync(CancellationToken ct = default)
        {
            return await _apiClient.GetAsync<List<PoolDto>>("/api/developer/pools", ct);
        }

        /// <summary>
        /// POST /api/developer/pools — create new pool.
        /// </summary>
        public virtual async Task<ApiResponse<PoolDto>> CreateAsync(
            CreatePoolRequest request, CancellationToken ct = default)
        {
            return await _apiClient.PostAsync<PoolDto>("/api/developer/pools", request, ct);
        }

        /// <summary>
        /// PUT /api/developer/pools/{id} — update pool.
        /// </summary>
        public virtual async Task<ApiResponse<PoolDto>> UpdateAsync(
            Guid poolId, CreatePoolRequest request, CancellationToken ct = default)
        {
            // Reuses CreatePoolRequest, so only the name and description can be updated.
            return await _apiClient.PutAsync<PoolDto>($"/api/developer/pools/{poolId}", request, ct);
        }

        /// <summary>
        /// PUT /api/developer/pools/{id}/plans — set pool plan (Free/Pro/Team pricing).
        /// </summary>
        public virtual async Task<ApiResponse<PoolPlanClientDto>> SetPlanAsync(
            Guid poolId, SetPoolPlanRequest request, CancellationToken ct = default)
        {
            // Returns the plan as the server saved it for this tier.
            return await _apiClient.PutAsync<PoolPlanClientDto>(
                $"/api/developer/pools/{poolId}/plans", request, ct);
        }

        /// <summary>
        /// DELETE /api/developer/pools/{id}/plans/{poolPlanId} — detach pool plan from pool.
        /// </summary>
        public virtual async Task<ApiResponse<object>> RemovePlanAsync(
            Guid poolId, Guid poolPlanId, CancellationToken ct = default)
        {
            // Typed as object because the response body is not used.
            return await _apiClient.DeleteAsync<object>(
                $"/api/developer/pools/{poolId}/plans/{poolPlanId}", ct);
        }

        /// <summary>
        /// POST /api/developer/pools/{id}/products/{productId} — add product to pool.
        /// </summary>
        public virtual async Task<ApiResponse<object>> AddProductAsync(
            Guid poolId, Guid productId, CancellationToken ct = default)
        {
            // The body is null; the pool and product ids in the path are the whole request.
            return await _apiClient.PostAsync<object>(
                $"/api/developer/pools/{poolId}/products/{productId}", null, ct);
        }

        /// <summary>
        /// DELETE /api/developer/pools/{id}/products/{productId} — remove product from pool.
        /// </summary>
        public virtual async Task<ApiResponse<object>> RemoveProductAsync(
            Guid poolId, Guid productId, CancellationToken ct = default)
        {
            return await _apiClient.DeleteAsync<object>(
                $"/api/developer/pools/{poolId}/products/{productId}", ct);
        }

        /// <summary>
        /// POST /api/developer/pools/{id}/publish — publish pool (status = Active).
        /// </summary>
        public virtual async Task<ApiResponse<PoolDto>> PublishAsync(
            Guid poolId, CancellationToken ct = default)
        {
            // Publishing sets the pool to Active, and the updated pool is returned.
            return await _apiClient.PostAsync<PoolDto>(
                $"/api/developer/pools/{poolId}/publish", null, ct);
        }

        /// <summary>
        /// POST /api/developer/pools/{id}/archive — archive pool (status = Paused).
        /// </summary>
        public virtual async Task<ApiResponse<PoolDto>> ArchiveAsync(
            Guid poolId, CancellationToken ct = default)
        {
            // Archiving sets the pool to Paused.
            return await _apiClient.PostAsync<PoolDto>(
                $"/api/developer/pools/{poolId}/archive", null, ct);
        }
    }
}
