namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// One page of a product's public reviews (GET /api/user/products/{id}/reviews) with the
/// product's review count and average rating.
/// </summary>
public class ProductReviewsResponse
{
    public List<ReviewItemResponse> Reviews { get; set; } = new();
    public int TotalReviews { get; set; }
    public decimal AverageRating { get; set; }
}

/// <summary>A review as the product's review list shows it.</summary>
public class ReviewItemResponse
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public int Rating { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
    public DateTime CreatedAt { get; set; }
    public string ReleaseVersionAtReview { get; set; } = string.Empty;
    /// <summary>Whether the signed-in user wrote it; null when the server does not say.</summary>
    public bool? IsMine { get; set; }
    public ReviewReplyResponse? Reply { get; set; }
}

/// <summary>The studio's reply to a review.</summary>
public class ReviewReplyResponse
{
    public string AuthorName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

/// <summary>Whether the signed-in user may review the product.</summary>
public class CanReviewResponse
{
    public bool CanReview { get; set; }
}

/// <summary>Answer to a new review: the id the server gave it.</summary>
public class CreateReviewResponse
{
    public Guid ReviewId { get; set; }
}

/// <summary>One of the signed-in user's own reviews, with its publication status.</summary>
public class MyReviewResponse
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int Rating { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string ReleaseVersionAtReview { get; set; } = string.Empty;
    /// <summary>Publication status by name: Visible, Hidden, Pending or RemovedByModerator.</summary>
    public string? Status { get; set; }
    public bool HasReply { get; set; }
}
