/*
 * Models for call-queue rows and for who claimed them, filled by System.Text.Json from camelCase
 * fields. The three claim fields of AdminQueueClaim are repeated inline on AdminQueueItem.
 */
using System.Text.Json.Serialization;

// Модели очереди обзвона.
namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Кто и когда взял заявку очереди обзвона в работу.</summary>
public class AdminQueueClaim
{
    [JsonPropertyName("claimedByAdminId")] public Guid? ClaimedByAdminId { get; set; }
    [JsonPropertyName("claimedByName")] public string? ClaimedByName { get; set; }
    [JsonPropertyName("claimedAt")] public DateTime? ClaimedAt { get; set; }
}

/// <summary>
/// Строка очереди обзвона.</summary>
public class AdminQueueItem
{
    [JsonPropertyName("itemId")] public Guid ItemId { get; set; }
    [JsonPropertyName("startedAt")] public DateTime? StartedAt { get; set; }
    [JsonPropertyName("dueAt")] public DateTime? DueAt { get; set; }
    /// <summary>
    /// Nullable, so a field the server omits stays null and is not read as "not overdue".
    /// </summary>
    [JsonPropertyName("isOverdue")] public bool? IsOverdue { get; set; }
    [JsonPropertyName("claimedByAdminId")] public Guid? ClaimedByAdminId { get; set; }
    [JsonPropertyName("claimedByName")] public string? ClaimedByName { get; set; }
    [JsonPropertyName("claimedAt")] public DateTime? ClaimedAt { get; set; }
}
