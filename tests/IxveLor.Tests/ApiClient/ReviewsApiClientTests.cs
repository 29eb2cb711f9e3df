using IxveLor.Infrastructure.ApiClient;
using Xunit;

namespace IxveLor.Tests.ApiClient;

[Collection("Connectivity")]
public class ReviewsApiClientTests
{
    private static ReviewsApiClient Client(LoopbackApi server)
        => new(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));

    [Fact]
    public async Task ProductReviews_AskTheRequestedPage_AndReadReviewsWithReply()
    {
        var productId = Guid.NewGuid();
        string? query = null;
        using var server = new LoopbackApi().On($"GET /api/user/products/{productId}/reviews", (req, _) =>
        {
            // The query is captured to check the exact string, including the order of the
            // parameters.
            query = req.Url!.Query;
            return (200, "{\"totalReviews\":12,\"averageRating\":4.5,\"reviews\":[{\"id\":\"" + Guid.NewGuid() +
                         "\",\"userName\":\"Анна\",\"rating\":5,\"content\":\"ok\",\"reply\":{\"authorName\":\"Студия\",\"content\":\"спасибо\"}}]}");
        });

        // This asks for page 1 with page size 5. totalReviews (12) counts all reviews, not only
        // the page returned.
        var response = await Client(server).GetProductReviewsAsync(productId, 1, 5);

        Assert.Equal("?page=1&pageSize=5", query);
        Assert.True(response.IsSuccess);
        Assert.Equal(12, response.Data!.TotalReviews);
        Assert.Equal("спасибо", Assert.Single(response.Data.Reviews).Reply!.Content);
    }

    [Fact]
    public async Task Report_WithoutViolationType_IsRefusedWithoutCallingTheServer_OtherwiseSendsItsName()
    {
        var reviewId = Guid.NewGuid();
        string? sent = null;
        using var server = new LoopbackApi().On($"POST /api/user/reviews/{reviewId}/report", (_, body) =>
        {
            sent = body;
            return (200, "{\"reportId\":\"" + Guid.NewGuid() + "\"}");
        });
        var client = Client(server);

        // Unspecified is refused on the client with its own code. The empty server log shows no
        // request was made.
        var refused = await client.ReportReviewAsync(reviewId, ReviewViolation.Unspecified, "x");
        Assert.False(refused.IsSuccess);
        Assert.Equal("VIOLATION_TYPE_NOT_CHOSEN", refused.ErrorCode);
        Assert.Empty(server.Log);

        Assert.True((await client.ReportReviewAsync(reviewId, ReviewViolation.Spam, "x")).IsSuccess);
        // The violation type is sent by its enum name, not its number.
        Assert.Contains("\"violationType\":\"Spam\"", sent);
    }
}
