/*
 * Models for the signing-key overview from the admin read API: a list of keys with purpose,
 * version and thumbprints, a count of machines whose key cache is current with an accompanying
 * reason text, an event history, a runbook text, and the result of a key switch. Both lists are
 * initialised to empty, so an omitted field yields an empty list instead of null. Counts and
 * versions are nullable, so a missing value stays distinct from zero.
 */
using System.Text.Json.Serialization;

// Модели ключей подписи.
namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Сводка по ключам подписи: ключи, число машин с актуальным кэшем ключей, история.
/// </summary>
public class SigningKeysOverview
{
    [JsonPropertyName("keys")] public List<SigningKeyItem> Keys { get; set; } = new();
    /// <summary>
    /// Nullable, so a null from the server is kept apart from a real count of zero.
    /// </summary>
    [JsonPropertyName("machinesWithCurrentKeyCache")] public int? MachinesWithCurrentKeyCache { get; set; }
    [JsonPropertyName("machinesWithCurrentKeyCacheReason")] public string? MachinesWithCurrentKeyCacheReason { get; set; }
    [JsonPropertyName("history")] public List<SigningKeyHistoryItem> History { get; set; } = new();
    [JsonPropertyName("runbook")] public string? Runbook { get; set; }
}

/// <summary>
/// Ключ подписи и его назначение.
/// </summary>
public class SigningKeyItem
{
    [JsonPropertyName("purpose")] public string? Purpose { get; set; }
    [JsonPropertyName("thumbprint")] public string? Thumbprint { get; set; }
    [JsonPropertyName("keyVersion")] public int? KeyVersion { get; set; }
    [JsonPropertyName("anchorRole")] public string? AnchorRole { get; set; }
    /// <summary>
    /// Non-nullable, so an omitted field reads as false.
    /// </summary>
    [JsonPropertyName("isEphemeral")] public bool IsEphemeral { get; set; }
    [JsonPropertyName("signedLast24h")] public int? SignedLast24h { get; set; }
    /// <summary>
    /// Read together with SignedLast24h. Being a plain bool, it is false when the server omits it.
    /// </summary>
    [JsonPropertyName("signedLast24hIsLowerBound")] public bool SignedLast24hIsLowerBound { get; set; }
    [JsonPropertyName("switchedBy")] public string? SwitchedBy { get; set; }
    [JsonPropertyName("activeSlot")] public string? ActiveSlot { get; set; }
    /// <summary>
    /// Sent next to ActiveSlot and ReserveThumbprint, so a reader can compare both slot thumbprints
    /// with the key's own Thumbprint.
    /// </summary>
    [JsonPropertyName("primaryThumbprint")] public string? PrimaryThumbprint { get; set; }
    [JsonPropertyName("reserveThumbprint")] public string? ReserveThumbprint { get; set; }
}

public class SigningKeyHistoryItem
{
    /// <summary>
    /// EventId and At are non-nullable, so an omitted field leaves the type's default value instead
    /// of null.
    /// </summary>
    [JsonPropertyName("eventId")] public Guid EventId { get; set; }
    [JsonPropertyName("eventType")] public string? EventType { get; set; }
    [JsonPropertyName("purpose")] public string? Purpose { get; set; }
    [JsonPropertyName("oldThumbprint")] public string? OldThumbprint { get; set; }
    [JsonPropertyName("newThumbprint")] public string? NewThumbprint { get; set; }
    [JsonPropertyName("at")] public DateTime At { get; set; }
    [JsonPropertyName("adminId")] public Guid? AdminId { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("explainedBy")] public Guid? ExplainedBy { get; set; }
    [JsonPropertyName("explainedAt")] public DateTime? ExplainedAt { get; set; }
}

/// <summary>Результат переключения ключей: <see cref="Target"/> — что переключил сервер.</summary>
public class JwtSwitchResult
{
    /// <summary>
    /// Kept as the raw string the server sends. Nothing here maps it to an enum or validates it.
    /// </summary>
    [JsonPropertyName("target")] public string? Target { get; set; }
}
