using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for orders and payments: create an order, preview a promo code, start the
    /// provider payment, read and re-sync an order, purchase history, refunds and the yearly summary.
    /// </summary>
    public class PaymentApiClient
    {
        private readonly IxveLorApiClient _apiClient;
        private readonly ILogger _logger;

        public PaymentApiClient(IxveLorApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LoggerFactory.Default.CreateLogger<PaymentApiClient>();
        }

        /// <summary>POST /api/billing/pay — creates the order; refusals per <see cref="PaymentRefusals"/>.</summary>
        public virtual async Task<PaymentResult<PaymentCreateOrderResponse>> CreateOrderAsync(
            PaymentCreateOrderRequest request, CancellationToken ct = default)
        {
            _logger.Info($"Create order: product={request.ProductId}, plan={request.PlanId}, type={request.Type}");
            return ToResult(await _apiClient.PostAsync<PaymentCreateOrderResponse>("/api/billing/pay", request, ct));
        }

        /// <summary>POST /api/billing/promo/preview — what the promo code would do; no order is created.</summary>
        public virtual async Task<PaymentResult<PaymentPromoPreviewResponse>> PreviewPromoCodeAsync(
            PaymentCreateOrderRequest request, CancellationToken ct = default)
            => ToResult(await _apiClient.PostAsync<PaymentPromoPreviewResponse>("/api/billing/promo/preview", request, ct));

        /// <summary>GET /api/billing/orders/{id} — the order as the server knows it.</summary>
        public virtual async Task<PaymentResult<PaymentOrderStatusResponse>> GetOrderStatusAsync(
            Guid orderId, CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<PaymentOrderStatusResponse>($"/api/billing/orders/{orderId}", ct));

        /// <summary>POST /api/billing/orders/{id}/sync — asks the server to re-read the order from the provider.</summary>
        public virtual async Task<PaymentResult<PaymentOrderStatusResponse>> SyncOrderStatusAsync(
            Guid orderId, CancellationToken ct = default)
            => ToResult(await _apiClient.PostAsync<PaymentOrderStatusResponse>($"/api/billing/orders/{orderId}/sync", null, ct));

        /// <summary>POST /api/billing/orders/{id}/initiate — starts the provider transaction.</summary>
        public virtual async Task<PaymentResult<PaymentInitiatePaymentResponse>> InitiatePaymentAsync(
            Guid orderId, PaymentInitiatePaymentRequest request, CancellationToken ct = default)
        {
            _logger.Info($"Initiate payment of order {orderId} via {request.Provider}");
            return ToResult(await _apiClient.PostAsync<PaymentInitiatePaymentResponse>($"/api/billing/orders/{orderId}/initiate", request, ct));
        }

        /// <summary>GET /api/billing/orders?page=&amp;pageSize=[&amp;status=] — the purchase history.</summary>
        public virtual async Task<PaymentResult<PagedResult<PaymentOrderItem>>> GetOrdersAsync(
            int page = 1, int pageSize = 20, string? status = null, CancellationToken ct = default)
        {
            var query = $"/api/billing/orders?page={page}&pageSize={pageSize}";
            if (!string.IsNullOrEmpty(status))
                query += $"&status={status}";
            return ToResult(await _apiClient.GetAsync<PagedResult<PaymentOrderItem>>(query, ct));
        }

        /// <summary>POST /api/billing/orders/{id}/refund — refunds at once or sends the request for review.</summary>
        public virtual async Task<PaymentResult<PaymentRefundResponse>> RequestRefundAsync(
            Guid orderId, string? reason, CancellationToken ct = default)
        {
            _logger.Info($"Request refund of order {orderId}");
            var body = new Dictionary<string, object?> { ["reason"] = reason };
            return ToResult(await _apiClient.PostAsync<PaymentRefundResponse>($"/api/billing/orders/{orderId}/refund", body, ct));
        }

        /// <summary>GET /api/account/payments?from=&amp;to= — paid and refunded sums for the period.</summary>
        public virtual async Task<ApiResponse<AccountPaymentSummaryResponse>> GetAccountSummaryAsync(
            DateTime from, DateTime to, CancellationToken ct = default)
        {
            var query = "/api/account/payments?from=" + from.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
                + "&to=" + to.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            return await _apiClient.GetAsync<AccountPaymentSummaryResponse>(query, ct);
        }

        private static PaymentResult<T> ToResult<T>(ApiResponse<T> response) => new()
        {
            IsSuccess = response.IsSuccess,
            Data = response.Data,
            ErrorCode = response.ErrorCode,
            ErrorMessage = response.ErrorMessage,
            StatusCode = response.StatusCode,
        };
    }
}
