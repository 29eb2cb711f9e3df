/*
 * Wraps the user review endpoints on top of the shared IxveLorApiClient. Each method builds a path
 * from a product or review id and, for writes, a string-keyed dictionary body, then returns the
 * result of that client's GetAsync, PostAsync, PutAsync or DeleteAsync as is. Only
 * ReportReviewAsync checks its input locally: with an Unspecified violation it logs a warning and
 * returns a failed ApiResponse without any request. All methods are virtual.
 */
using IxveLor.Contracts.Reviews;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// API клиент для рецензий.
/// </summary>
public class ReviewsApiClient
{
    private readonly IxveLorApiClient _apiClient;
    private readonly ILogger _logger;

    public ReviewsApiClient(IxveLorApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        // The logger is created here rather than injected; in this class it is used only for the
        // refused report warning.
        _logger = LoggerFactory.Default.CreateLogger<ReviewsApiClient>();
    }

    public virtual async Task<ApiResponse<ProductReviewsResponse>> GetProductReviewsAsync(
        Guid productId,
        int page = 1,
        int pageSize = 5,
        CancellationToken ct = default)
    {
        // Page and pageSize go into the query unchecked; with the defaults the path ends in
        // "reviews?page=1&pageSize=5".
        var path = $"/api/user/products/{productId}/reviews?page={page}&pageSize={pageSize}";
        return await _apiClient.GetAsync<ProductReviewsResponse>(path, ct);
    }

    public virtual async Task<ApiResponse<CanReviewResponse>> CanReviewAsync(
        Guid productId,
        CancellationToken ct = default)
    {
        return await _apiClient.GetAsync<CanReviewResponse>($"/api/user/products/{productId}/can-review", ct);
    }

    public virtual async Task<ApiResponse<CreateReviewResponse>> CreateReviewAsync(
        Guid productId,
        int rating,
        string title,
        string content,
        CancellationToken ct = default)
    {
        // Rating, title and content are sent exactly as passed, with no range or empty check here;
        // the body keys match those in UpdateReviewAsync.
        var request = new Dictionary<string, object>
        {
            ["rating"] = rating,
            ["title"] = title,
            ["content"] = content
        };

        return await _apiClient.PostAsync<CreateReviewResponse>($"/api/user/products/{productId}/reviews", request, ct);
    }

    public virtual async Task<ApiResponse<ReportReviewResponse>> ReportReviewAsync(
        Guid reviewId,
        ReviewViolation violation,
        string description,
        CancellationToken ct = default)
    {
        // Тип нарушения обязателен: без выбранного типа запрос не отправляем.
        if (violation == ReviewViolation.Unspecified)
        {
            _logger.Warning($"ReportReviewAsync: тип нарушения не выбран, запрос не отправлен (reviewId={reviewId})");
            // The refusal is built locally, so callers handle it like a server error: ErrorCode
            // carries the code, and ErrorMessage comes from RefusalText given the same code plus a
            // fallback text.
            return new ApiResponse<ReportReviewResponse>
            {
                IsSuccess = false,
                ErrorCode = "VIOLATION_TYPE_NOT_CHOSEN",
                ErrorMessage = IxveLorApiClient.RefusalText("VIOLATION_TYPE_NOT_CHOSEN", "Тип нарушения не выбран")
            };
        }

        var request = new Dictionary<string, object>
        {
            ["violationType"] = violation.ToString(),
            ["description"] = description
        };

        return await _apiClient.PostAsync<ReportReviewResponse>($"/api/user/reviews/{reviewId}/report", request, ct);
    }

    public virtual async Task<ApiResponse<List<MyReviewResponse>>> GetMyReviewsAsync(CancellationToken ct = default)
    {
        return await _apiClient.GetAsync<List<MyReviewResponse>>("/api/user/reviews/my", ct);
    }

    public virtual async Task<ApiResponse<MessageResponse>> UpdateReviewAsync(
        Guid reviewId,
        int rating,
        string title,
        string content,
        CancellationToken ct = default)
    {
        var request = new Dictionary<string, object>
        {
            ["rating"] = rating,
            ["title"] = title,
            ["content"] = content
        };

        // Updating addresses the review by its own id with PUT, whereas creating posts under the
        // product id.
        return await _apiClient.PutAsync<MessageResponse>($"/api/user/reviews/{reviewId}", request, ct);
    }

    public virtual async Task<ApiResponse<MessageResponse>> DeleteReviewAsync(
        Guid reviewId,
        CancellationToken ct = default)
    {
        // Delete sends no body; only the review id in the path selects the target.
        return await _apiClient.DeleteAsync<MessageResponse>($"/api/user/reviews/{reviewId}", ct);
    }
}

/// <summary>
/// Ответ API (сообщение)
/// </summary>
public class MessageResponse
{
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Ответ API на жалобу на рецензию.
/// </summary>
public class ReportReviewResponse
{
    public Guid ReportId { get; set; }
    public string Message { get; set; } = string.Empty;
}
