using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for the account's product subscriptions: list and status, plan change with its
    /// proration preview, cancel, resume, pay now, and account-wide autopay off.
    /// </summary>
    public class SubscriptionApiClient
    {
        private readonly IxveLorApiClient _apiClient;
        private readonly ILogger _logger;

        public SubscriptionApiClient(IxveLorApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LoggerFactory.Default.CreateLogger<SubscriptionApiClient>();
        }

        /// <summary>
        /// GET /api/user/subscriptions — every subscription of the account.
        /// </summary>
        public virtual async Task<ApiResponse<AccountSubscriptionsDto>> GetAccountSubscriptionsAsync(
            CancellationToken ct = default)
        {
            return await _apiClient.GetAsync<AccountSubscriptionsDto>("/api/user/subscriptions", ct);
        }

        /// <summary>
        /// GET /api/user/subscriptions/status — the account's subscription summary.
        /// </summary>
        public virtual async Task<ApiResponse<UserSubscriptionDto>> GetSubscriptionStatusAsync(
            CancellationToken ct = default)
        {
            return await _apiClient.GetAsync<UserSubscriptionDto>("/api/user/subscriptions/status", ct);
        }

        /// <summary>
        /// POST /api/user/subscriptions/prorate-preview — what moving to the plan and period would charge now.
        /// </summary>
        public virtual async Task<ApiResponse<ProrationPreviewClientDto>> GetProrationPreviewAsync(
            Guid planId, string period, CancellationToken ct = default)
        {
            return await _apiClient.PostAsync<ProrationPreviewClientDto>(
                "/api/user/subscriptions/prorate-preview",
                new Dictionary<string, object> { ["newPlanId"] = planId, ["period"] = period },
                ct);
        }

        /// <summary>
        /// POST /api/user/subscriptions/change — moves to another plan or period.
        /// </summary>
        public virtual async Task<ApiResponse<ChangePlanResultDto>> ChangePlanAsync(
            ChangePlanRequestDto request, CancellationToken ct = default)
        {
            _logger.Info($"Changing subscription plan to {request.NewPlanId} ({request.Period})");
            return await _apiClient.PostAsync<ChangePlanResultDto>("/api/user/subscriptions/change", request, ct);
        }

        /// <summary>
        /// POST /api/user/subscriptions/cancel — now or at the end of the period.
        /// </summary>
        public virtual async Task<ApiResponse<CancelSubscriptionResultDto>> CancelSubscriptionAsync(
            CancelSubscriptionRequestDto request, CancellationToken ct = default)
        {
            _logger.Info($"Cancelling subscription {request.SubscriptionId} (immediately={request.Immediately})");
            return await _apiClient.PostAsync<CancelSubscriptionResultDto>("/api/user/subscriptions/cancel", request, ct);
        }

        /// <summary>
        /// POST /api/user/subscriptions/{id}/resume — withdraws a pending cancellation.
        /// </summary>
        public virtual async Task<ApiResponse<ResumeSubscriptionResultDto>> ResumeSubscriptionAsync(
            Guid subscriptionId, CancellationToken ct = default)
        {
            _logger.Info($"Resuming subscription {subscriptionId}");
            return await _apiClient.PostAsync<ResumeSubscriptionResultDto>($"/api/user/subscriptions/{subscriptionId}/resume", null, ct);
        }

        /// <summary>
        /// POST /api/user/subscriptions/{id}/pay-now — an order for the overdue balance.
        /// </summary>
        public virtual async Task<ApiResponse<PayNowResultClientDto>> PayNowAsync(
            Guid subscriptionId, CancellationToken ct = default)
        {
            _logger.Info($"Paying past-due subscription {subscriptionId}");
            return await _apiClient.PostAsync<PayNowResultClientDto>($"/api/user/subscriptions/{subscriptionId}/pay-now", null, ct);
        }

        /// <summary>
        /// POST /api/user/autopay/disable — turns automatic charging off for every subscription.
        /// </summary>
        public virtual async Task<ApiResponse<DisableAutopayResultClientDto>> DisableAutopayAsync(
            CancellationToken ct = default)
        {
            _logger.Info("Disabling autopay account-wide");
            return await _apiClient.PostAsync<DisableAutopayResultClientDto>(
                "/api/user/autopay/disable",
                new Dictionary<string, object?>(),
                ct);
        }
    }
}
