/*
 * Maps a JSON timeline object whose two nullable nextBefore fields may be absent or null.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public class AdminAccountTimelineDto
{
    [JsonPropertyName("nextBefore")]
    public DateTime? NextBefore { get; set; }

    [JsonPropertyName("nextBeforeId")]
    public Guid? NextBeforeId { get; set; }

    /// <summary>
    /// Starts as an empty list, so a payload without an "items" key leaves it empty rather than
    /// null.
    /// </summary>
    [JsonPropertyName("items")]
    public List<AdminAccountTimelineItem> Items { get; set; } = new();
}
