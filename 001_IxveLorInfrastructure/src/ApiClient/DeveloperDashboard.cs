/*
 * Holds a developer's dashboard figures (product, release, download and review counts, average
 * rating and recent products), each mapped by its attribute to a camelCase JSON field for
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public class DeveloperDashboard
{
    [JsonPropertyName("totalProducts")]
    public int TotalProducts { get; set; }

    [JsonPropertyName("publishedProducts")]
    public int PublishedProducts { get; set; }

    [JsonPropertyName("draftProducts")]
    public int DraftProducts { get; set; }

    [JsonPropertyName("pendingReleases")]
    public int PendingReleases { get; set; }

    [JsonPropertyName("rejectedReleases")]
    public int RejectedReleases { get; set; }

    [JsonPropertyName("totalDownloads")]
    public int TotalDownloads { get; set; }

    [JsonPropertyName("totalReviews")]
    public int TotalReviews { get; set; }

    [JsonPropertyName("averageRating")]
    public decimal AverageRating { get; set; }

    /// <summary>
    /// Nullable, so it stays null when the payload leaves this field out.
    /// </summary>
    [JsonPropertyName("supportedSdkStubMax")]
    public string? SupportedSdkStubMax { get; set; }

    /// <summary>
    /// Starts as an empty list, so a payload without recentProducts leaves it empty rather than
    /// null.
    /// </summary>
    [JsonPropertyName("recentProducts")]
    public List<DeveloperProductListItem> RecentProducts { get; set; } = new();
}
