/*
 * Wraps the user cloud-settings endpoints. Each method builds a path, or a request DTO, and passes
 * it to the shared IxveLorApiClient, which makes the HTTP call and returns an ApiResponse. The
 * nested DTOs tie each property to its JSON name through JsonPropertyName, and their initializers
 * supply defaults when the server leaves a field out. Every space-scoped path goes through
 * ScopeSegment, so an unhandled scope value throws before any request is sent. Writes go through
 * SendBatchAsync, which packs the operation list and the raw document bytes into one multipart
 * request. The client keeps no state of its own between calls beyond the references set in the
 * constructor.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Клиент облачных настроек (/api/user/settings/...).</summary>
public class CloudSettingsApiClient
{
    /// <summary>
    /// Performs every request; the constructor rejects null, so the methods use it without further
    /// checks.
    /// </summary>
    private readonly IxveLorApiClient _apiClient;
    private readonly ILogger _logger;

    public CloudSettingsApiClient(IxveLorApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new System.ArgumentNullException(nameof(apiClient));
        _logger = LoggerFactory.Default.CreateLogger<CloudSettingsApiClient>();
    }

    /// <summary>Резолв product↔studio↔org для своих ключей.</summary>
    public sealed class CloudSettingsBindingsResolveRequestDto
    {
        /// <summary>
        /// Starts as an empty collection, but ResolveBindingsAsync always replaces it with the
        /// caller's keys.
        /// </summary>
        [JsonPropertyName("productKeys")]
        public IReadOnlyList<string> ProductKeys { get; set; } = [];
    }

    /// <summary>
    /// Both lists start empty, so a response that omits either array yields an empty list rather
    /// than null.
    /// </summary>
    public sealed class CloudSettingsBindingsResolveDto
    {
        [JsonPropertyName("products")]
        public List<CloudSettingsBindingDto> Products { get; set; } = new();

        [JsonPropertyName("organizations")]
        public List<CloudSettingsOrgDto> Organizations { get; set; } = new();
    }

    public sealed class CloudSettingsBindingDto
    {
        [JsonPropertyName("productKey")]
        public string ProductKey { get; set; } = string.Empty;

        [JsonPropertyName("productId")]
        public System.Guid? ProductId { get; set; }

        [JsonPropertyName("productName")]
        public string? ProductName { get; set; }

        [JsonPropertyName("studioId")]
        public System.Guid? StudioId { get; set; }

        [JsonPropertyName("studioName")]
        public string? StudioName { get; set; }

        /// <summary>
        /// This default applies when the JSON has no status, so an entry without one reads as
        /// "NotFound" rather than an empty string.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "NotFound";
    }

    public sealed class CloudSettingsOrgDto
    {
        [JsonPropertyName("accountId")]
        public System.Guid AccountId { get; set; }

        [JsonPropertyName("accountName")]
        public string AccountName { get; set; } = string.Empty;

        /// <summary>
        /// Falls back to "Read" when the response carries no access value.
        /// </summary>
        [JsonPropertyName("access")]
        public string Access { get; set; } = "Read";
    }

    public sealed class CloudSettingsSyncRequestDto
    {
        [JsonPropertyName("spaces")]
        public List<CloudSettingsSyncRequestSpaceDto> Spaces { get; set; } = new();

        /// <summary>
        /// SyncAsync sets only Spaces on this DTO, so every sync request it builds sends this
        /// default of 65536 bytes (64 KiB).
        /// </summary>
        [JsonPropertyName("inlineMaxBytes")]
        public long InlineMaxBytes { get; set; } = 65536;
    }

    /// <summary>
    /// One space to sync. Since and Epoch are sent as the caller set them; left unset, they are 0
    /// and null.
    /// </summary>
    public sealed class CloudSettingsSyncRequestSpaceDto
    {
        [JsonPropertyName("scope")]
        public CloudSettingsScopeKind Scope { get; set; }

        [JsonPropertyName("scopeId")]
        public System.Guid ScopeId { get; set; }

        [JsonPropertyName("accountId")]
        public System.Guid? AccountId { get; set; }

        [JsonPropertyName("since")]
        public long Since { get; set; }

        [JsonPropertyName("epoch")]
        public System.Guid? Epoch { get; set; }
    }

    public sealed class CloudSettingsSyncResponseDto
    {
        [JsonPropertyName("spaces")]
        public List<CloudSettingsSyncResponseSpaceDto> Spaces { get; set; } = new();
    }

    public sealed class CloudSettingsSyncResponseSpaceDto
    {
        [JsonPropertyName("scope")]
        public CloudSettingsScopeKind Scope { get; set; }

        [JsonPropertyName("scopeId")]
        public System.Guid ScopeId { get; set; }

        [JsonPropertyName("accountId")]
        public System.Guid? AccountId { get; set; }

        /// <summary>
        /// Non-nullable here, while the request's Epoch is nullable.
        /// </summary>
        [JsonPropertyName("epoch")]
        public System.Guid Epoch { get; set; }

        [JsonPropertyName("epochChanged")]
        public bool EpochChanged { get; set; }

        [JsonPropertyName("spaceVersion")]
        public long SpaceVersion { get; set; }

        /// <summary>
        /// SyncAsync makes a single call and never loops on HasMore, so any paging through further
        /// results is up to the caller.
        /// </summary>
        [JsonPropertyName("hasMore")]
        public bool HasMore { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("items")]
        public List<CloudSettingsDocumentDto> Items { get; set; } = new();
    }

    public sealed class CloudSettingsDocumentDto
    {
        [JsonPropertyName("key")]
        public string Key { get; set; } = string.Empty;

        [JsonPropertyName("documentId")]
        public System.Guid DocumentId { get; set; }

        [JsonPropertyName("version")]
        public long Version { get; set; }

        [JsonPropertyName("versionId")]
        public System.Guid VersionId { get; set; }

        /// <summary>
        /// A document can appear in Items with IsDeleted set, so being in the list alone does not
        /// mean the document exists.
        /// </summary>
        [JsonPropertyName("isDeleted")]
        public bool IsDeleted { get; set; }

        [JsonPropertyName("sizeBytes")]
        public long SizeBytes { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("updatedAt")]
        public System.DateTime? UpdatedAt { get; set; }

        [JsonPropertyName("deviceId")]
        public System.Guid? DeviceId { get; set; }

        [JsonPropertyName("deviceName")]
        public string? DeviceName { get; set; }

        /// <summary>Содержимое в Base64, если оно передано в ответе.</summary>
        [JsonPropertyName("content")]
        public string? Content { get; set; }
    }

    /// <summary>
    /// One batch operation. SendBatchAsync serializes the whole list of these as the "ops"
    /// multipart part, using ApiClientJsonOptions.Default.
    /// </summary>
    public sealed class CloudSettingsBatchOpDto
    {
        /// <summary>Операция, по умолчанию Put.</summary>
        [JsonPropertyName("op")]
        public string Op { get; set; } = "Put";

        [JsonPropertyName("key")]
        public string Key { get; set; } = string.Empty;

        [JsonPropertyName("baseVersion")]
        public long? BaseVersion { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("sizeBytes")]
        public long SizeBytes { get; set; }

        /// <summary>
        /// The content bytes are not part of this DTO. SendBatchAsync sends them as separate parts
        /// named c0, c1 and so on, in the order of its contents list.
        /// </summary>
        [JsonPropertyName("part")]
        public int? Part { get; set; }

        /// <summary>
        /// Has no initializer, so it stays at the Guid default unless the caller sets it. The
        /// result DTO carries a nullable ClientOpId of the same type.
        /// </summary>
        [JsonPropertyName("clientOpId")]
        public System.Guid ClientOpId { get; set; }

        [JsonPropertyName("deviceId")]
        public System.Guid? DeviceId { get; set; }

        [JsonPropertyName("deviceName")]
        public string? DeviceName { get; set; }
    }

    public sealed class CloudSettingsBatchResultDto
    {
        [JsonPropertyName("results")]
        public List<CloudSettingsOpResultDto> Results { get; set; } = new();
    }

    /// <summary>
    /// Result for one key. RestoreAsync returns this same shape, so batch writes and
    /// single-document restores are read the same way.
    /// </summary>
    public sealed class CloudSettingsOpResultDto
    {
        [JsonPropertyName("key")]
        public string Key { get; set; } = string.Empty;

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("clientOpId")]
        public System.Guid? ClientOpId { get; set; }

        [JsonPropertyName("version")]
        public long? Version { get; set; }

        [JsonPropertyName("versionId")]
        public System.Guid? VersionId { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }

        /// <summary>
        /// Version, Code and Current are all nullable, so a result can omit any of them.
        /// </summary>
        [JsonPropertyName("current")]
        public long? Current { get; set; }
    }

    public sealed class CloudSettingsVersionDto
    {
        [JsonPropertyName("versionId")]
        public System.Guid VersionId { get; set; }

        [JsonPropertyName("version")]
        public long Version { get; set; }

        [JsonPropertyName("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonPropertyName("sizeBytes")]
        public long SizeBytes { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("createdAt")]
        public System.DateTime? CreatedAt { get; set; }

        [JsonPropertyName("deviceName")]
        public string? DeviceName { get; set; }

        [JsonPropertyName("restoredFromVersion")]
        public System.Guid? RestoredFromVersion { get; set; }
    }

    /// <summary>
    /// Body for RestoreAsync. BaseVersion is required here, unlike the optional BaseVersion of a
    /// batch operation.
    /// </summary>
    public sealed class CloudSettingsRestoreRequestDto
    {
        [JsonPropertyName("versionId")]
        public System.Guid VersionId { get; set; }

        [JsonPropertyName("baseVersion")]
        public long BaseVersion { get; set; }

        [JsonPropertyName("deviceId")]
        public System.Guid? DeviceId { get; set; }

        [JsonPropertyName("deviceName")]
        public string? DeviceName { get; set; }
    }

    public sealed class CloudSettingsRestoreToDateRequestDto
    {
        [JsonPropertyName("at")]
        public System.DateTime At { get; set; }

        /// <summary>
        /// Defaults to false, so a request built without setting it does not ask for a dry run.
        /// </summary>
        [JsonPropertyName("dryRun")]
        public bool DryRun { get; set; }

        [JsonPropertyName("deviceId")]
        public System.Guid? DeviceId { get; set; }

        [JsonPropertyName("deviceName")]
        public string? DeviceName { get; set; }
    }

    public sealed class CloudSettingsRestoreToDateResultDto
    {
        [JsonPropertyName("spaceVersion")]
        public long SpaceVersion { get; set; }

        [JsonPropertyName("restored")]
        public int Restored { get; set; }

        [JsonPropertyName("tombstoned")]
        public int Tombstoned { get; set; }

        [JsonPropertyName("unchanged")]
        public int Unchanged { get; set; }

        /// <summary>
        /// Starts empty, so a result without this array still gives a usable list.
        /// </summary>
        [JsonPropertyName("unavailable")]
        public List<string> Unavailable { get; set; } = new();
    }

    public sealed class CloudSettingsOverviewDto
    {
        [JsonPropertyName("studios")]
        public List<CloudSettingsStudioUsageDto> Studios { get; set; } = new();
    }

    public sealed class CloudSettingsStudioUsageDto
    {
        [JsonPropertyName("studioId")]
        public System.Guid StudioId { get; set; }

        [JsonPropertyName("studioName")]
        public string StudioName { get; set; } = string.Empty;

        [JsonPropertyName("usedBytes")]
        public long UsedBytes { get; set; }

        /// <summary>
        /// Both values are byte counts as long; for example, UsedBytes 32768 against QuotaBytes
        /// 65536 is half the quota.
        /// </summary>
        [JsonPropertyName("quotaBytes")]
        public long QuotaBytes { get; set; }

        [JsonPropertyName("spaces")]
        public List<CloudSettingsSpaceUsageDto> Spaces { get; set; } = new();
    }

    public sealed class CloudSettingsSpaceUsageDto
    {
        [JsonPropertyName("scope")]
        public CloudSettingsScopeKind Scope { get; set; }

        [JsonPropertyName("scopeId")]
        public System.Guid ScopeId { get; set; }

        [JsonPropertyName("documentCount")]
        public int DocumentCount { get; set; }

        [JsonPropertyName("liveBytes")]
        public long LiveBytes { get; set; }
    }

    public virtual async Task<ApiResponse<CloudSettingsBindingsResolveDto>> ResolveBindingsAsync(
        IReadOnlyList<string> productKeys, CancellationToken ct = default)
    {
        // Wraps the keys in the request DTO because the endpoint expects an object with
        // "productKeys", not a bare array.
        var request = new CloudSettingsBindingsResolveRequestDto { ProductKeys = productKeys };
        return await _apiClient.PostAsync<CloudSettingsBindingsResolveDto>(
            "/api/user/settings/bindings/resolve", request, ct);
    }

    public virtual async Task<ApiResponse<CloudSettingsSyncResponseDto>> SyncAsync(
        List<CloudSettingsSyncRequestSpaceDto> spaces, CancellationToken ct = default)
    {
        // Only Spaces is set, so InlineMaxBytes keeps its default.
        var request = new CloudSettingsSyncRequestDto { Spaces = spaces };
        return await _apiClient.PostAsync<CloudSettingsSyncResponseDto>(
            "/api/user/settings/sync", request, ct);
    }

    /// <summary>Скачать содержимое версии.</summary>
    public virtual Task<ApiResponse<byte[]>> GetContentAsync(
        CloudSettingsScopeKind scope, System.Guid scopeId, System.Guid versionId, CancellationToken ct = default)
    {
        // The "D" format gives the 36-character hyphenated Guid form used in all space paths.
        var path = $"/api/user/settings/spaces/{ScopeSegment(scope)}/{scopeId.ToString("D")}/versions/{versionId.ToString("D")}/content";
        return _apiClient.GetBytesAsync(path, ct);
    }

    /// <summary>Скачать содержимое версии из пространства организации.</summary>
    public virtual Task<ApiResponse<byte[]>> GetOrgContentAsync(
        System.Guid accountId, System.Guid studioId, System.Guid versionId, CancellationToken ct = default)
    {
        // Organization content has its own path with no scope segment: the account id, then the
        // studio id, then the version.
        var path = $"/api/user/settings/org/{accountId.ToString("D")}/{studioId.ToString("D")}/versions/{versionId.ToString("D")}/content";
        return _apiClient.GetBytesAsync(path, ct);
    }

    /// <summary>Версии документа.</summary>
    public virtual async Task<ApiResponse<CloudSettingsVersionDto[]>> GetVersionsAsync(
        CloudSettingsScopeKind scope, System.Guid scopeId, System.Guid documentId, CancellationToken ct = default)
    {
        // A parameterless Guid.ToString() gives the same "D" form, so this path matches the
        // others.
        return await _apiClient.GetAsync<CloudSettingsVersionDto[]>(
            $"/api/user/settings/spaces/{ScopeSegment(scope)}/{scopeId.ToString("D")}/documents/{documentId.ToString()}/versions", ct);
    }

    /// <summary>Откат документа к версии.</summary>
    public virtual async Task<ApiResponse<CloudSettingsOpResultDto>> RestoreAsync(
        CloudSettingsScopeKind scope, System.Guid scopeId, System.Guid documentId,
        CloudSettingsRestoreRequestDto request, CancellationToken ct = default)
    {
        // A POST whose body is the restore request; the answer is a single operation result.
        return await _apiClient.PostAsync<CloudSettingsOpResultDto>(
            $"/api/user/settings/spaces/{ScopeSegment(scope)}/{scopeId.ToString("D")}/documents/{documentId.ToString()}/restore", request, ct);
    }

    /// <summary>Вернуть пространство к состоянию на дату.</summary>
    public virtual async Task<ApiResponse<CloudSettingsRestoreToDateResultDto>> RestoreToDateAsync(
        CloudSettingsScopeKind scope, System.Guid scopeId, CloudSettingsRestoreToDateRequestDto request, CancellationToken ct = default)
    {
        return await _apiClient.PostAsync<CloudSettingsRestoreToDateResultDto>(
            $"/api/user/settings/spaces/{ScopeSegment(scope)}/{scopeId.ToString("D")}/restore-to-date", request, ct);
    }

    /// <summary>Сводка занятого места по студиям и пространствам.</summary>
    public virtual async Task<ApiResponse<CloudSettingsOverviewDto>> GetOverviewAsync(CancellationToken ct = default)
    {
        return await _apiClient.GetAsync<CloudSettingsOverviewDto>("/api/user/settings/overview", ct);
    }

    /// <summary>Выгрузка документов пространства (/export).</summary>
    public virtual Task<ApiResponse<byte[]>> ExportAsync(
        CloudSettingsScopeKind scope, System.Guid scopeId, CancellationToken ct = default)
    {
        // Returns the export as raw bytes; this method does not parse them.
        return _apiClient.GetBytesAsync(
            $"/api/user/settings/spaces/{ScopeSegment(scope)}/{scopeId.ToString("D")}/export", ct);
    }

    /// <summary>Удалить пространство целиком.</summary>
    public virtual async Task<ApiResponse<object>> DeleteSpaceAsync(
        CloudSettingsScopeKind scope, System.Guid scopeId, CancellationToken ct = default)
    {
        // Passes null as the second argument and uses object as the result type; only the scope
        // segment and id identify what to delete.
        return await _apiClient.DeleteAsync<object>(
            "/api/user/settings/spaces/" + ScopeSegment(scope) + "/" + scopeId.ToString("D"), null, ct);
    }

    /// <summary>
    /// Пакет операций; содержимое документов передаётся частями multipart с именами c{индекс}.
    /// Для организации запрос идёт в пространство org/{accountId}/{scopeId}.
    /// </summary>
    public virtual async Task<ApiResponse<CloudSettingsBatchResultDto>> SendBatchAsync(
        CloudSettingsScopeKind scope, System.Guid scopeId, System.Guid? orgAccountId,
        List<CloudSettingsBatchOpDto> ops, List<byte[]> contents, CancellationToken ct = default)
    {
        // When orgAccountId has a value, the scope argument is not used and scopeId goes into the
        // org path. Interpolating a Guid gives the same "D" form as the explicit calls.
        var path = orgAccountId != null
            ? $"/api/user/settings/org/{orgAccountId.Value}/{scopeId}/batch"
            : $"/api/user/settings/spaces/{ScopeSegment(scope)}/{scopeId.ToString("D")}/batch";

        // The "ops" JSON part comes first and has no file name; each content part after it has
        // one.
        var parts = new List<MultipartBytesPart>
        {
            new("ops", null, JsonSerializer.SerializeToUtf8Bytes(ops, ApiClientJsonOptions.Default), "application/json")
        };
        // Two arrays in contents produce parts c0 (c0.bin) and c1 (c1.bin) after "ops". An empty
        // list sends only "ops". InvariantCulture keeps the index digits culture-independent.
        for (var i = 0; i < contents.Count; i++)
        {
            parts.Add(new MultipartBytesPart("c" + i.ToString(CultureInfo.InvariantCulture), "c" + i.ToString(CultureInfo.InvariantCulture) + ".bin",
                contents[i], "application/octet-stream"));
        }

        return await _apiClient.PostMultipartAsync<CloudSettingsBatchResultDto>(path, parts, ct);
    }

    /// <summary>
    /// Maps a scope to its lowercase path segment. Any value other than Product, Studio or
    /// Organization throws ArgumentOutOfRangeException.
    /// </summary>
    internal static string ScopeSegment(CloudSettingsScopeKind scope)
    {
        return scope switch
        {
            CloudSettingsScopeKind.Product => "product",
            CloudSettingsScopeKind.Studio => "studio",
            CloudSettingsScopeKind.Organization => "organization",
            _ => throw new System.ArgumentOutOfRangeException(nameof(scope))
        };
    }
}
