using System;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for the product card's test actions. The server decides whether the account may
    /// use them and refuses otherwise; nothing here changes a licence locally.
    /// </summary>
    public class DebugApiClient
    {
        private readonly IxveLorApiClient _apiClient;
        private readonly ILogger _logger;

        public DebugApiClient(IxveLorApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LoggerFactory.Default.CreateLogger<DebugApiClient>();
        }

        /// <summary>POST /api/user/debug/products/{id}/reset-trial — the self-serve trial reset.</summary>
        public virtual async Task<ApiResponse<TrialResetResponseDto>> ResetTrialSelfServeAsync(Guid productId, CancellationToken ct = default)
        {
            _logger.Info($"Debug: reset trial of product {productId}");
            return await _apiClient.PostAsync<TrialResetResponseDto>($"/api/user/debug/products/{productId}/reset-trial", null, ct);
        }

        /// <summary>POST /api/user/debug/products/{id}/expire-trial.</summary>
        public virtual async Task<ApiResponse<DebugActionResultDto>> ExpireTrialAsync(Guid productId, CancellationToken ct = default)
        {
            _logger.Info($"Debug: expire trial of product {productId}");
            return await _apiClient.PostAsync<DebugActionResultDto>($"/api/user/debug/products/{productId}/expire-trial", null, ct);
        }

        /// <summary>POST /api/user/debug/products/{id}/revoke-license.</summary>
        public virtual async Task<ApiResponse<DebugActionResultDto>> RevokeLicenseAsync(Guid productId, CancellationToken ct = default)
        {
            _logger.Info($"Debug: revoke licence of product {productId}");
            return await _apiClient.PostAsync<DebugActionResultDto>($"/api/user/debug/products/{productId}/revoke-license", null, ct);
        }

        /// <summary>POST /api/user/debug/products/{id}/expire-license.</summary>
        public virtual async Task<ApiResponse<DebugActionResultDto>> ExpireLicenseAsync(Guid productId, CancellationToken ct = default)
        {
            _logger.Info($"Debug: expire licence of product {productId}");
            return await _apiClient.PostAsync<DebugActionResultDto>($"/api/user/debug/products/{productId}/expire-license", null, ct);
        }
    }

    /// <summary>
    /// Outcome of a test action: how many licences it touched and the server's message.
    /// </summary>
    public class DebugActionResultDto
    {
        public bool IsSuccess { get; set; }
        public string? Message { get; set; }
        public int AffectedCount { get; set; }
    }
}
