/*
 * Plain DTOs for syncing a machine's local installations with the server and for checking a single
 * installation for updates, mapped to camelCase JSON names through explicit JsonPropertyName
 * attributes. A SyncInstallationsRequest carries the machine id and the installations found
 * locally. The SyncInstallationsResponse splits the server's reply into synced entries and version
 * conflicts, each keyed by product slug. CheckUpdateResponse reports whether a newer release
 * exists and describes it.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Запрос синхронизации локальных установок машины с сервером.</summary>
public class SyncInstallationsRequest
{
    [JsonPropertyName("machineId")]
    public Guid MachineId { get; set; }

    /// <summary>
    /// Starts as an empty list, so a request built without adding installations serializes as an
    /// empty array rather than null.
    /// </summary>
    [JsonPropertyName("localInstallations")]
    public List<LocalInstallationInfo> LocalInstallations { get; set; } = new List<LocalInstallationInfo>();
}

/// <summary>Установка, найденная на локальной машине.</summary>
public class LocalInstallationInfo
{
    [JsonPropertyName("installPath")]
    public string? InstallPath { get; set; }

    [JsonPropertyName("productSlug")]
    public string ProductSlug { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// "PluginDll" is the default when the caller never sets the type, and also when it is absent
    /// from incoming JSON.
    /// </summary>
    [JsonPropertyName("distributionType")]
    public string DistributionType { get; set; } = "PluginDll";
}

/// <summary>Ответ синхронизации: синхронизированные установки и конфликты версий.</summary>
public class SyncInstallationsResponse
{
    /// <summary>
    /// System.Text.Json keeps the initializer when a key is missing, so callers can iterate Synced
    /// and Conflicts without null checks.
    /// </summary>
    [JsonPropertyName("synced")]
    public List<SyncedInstallationDto> Synced { get; set; } = new List<SyncedInstallationDto>();

    [JsonPropertyName("conflicts")]
    public List<SyncConflictDto> Conflicts { get; set; } = new List<SyncConflictDto>();
}

public class SyncedInstallationDto
{
    /// <summary>
    /// Nullable here, unlike CheckUpdateResponse.InstallationId, so an entry can arrive without an
    /// installation id.
    /// </summary>
    [JsonPropertyName("installationId")]
    public Guid? InstallationId { get; set; }

    [JsonPropertyName("localVersion")]
    public string? LocalVersion { get; set; }

    [JsonPropertyName("serverVersion")]
    public string? ServerVersion { get; set; }

    [JsonPropertyName("productSlug")]
    public string ProductSlug { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;
}

public class SyncConflictDto
{
    [JsonPropertyName("localVersion")]
    public string? LocalVersion { get; set; }

    [JsonPropertyName("serverVersion")]
    public string? ServerVersion { get; set; }

    [JsonPropertyName("installationId")]
    public Guid? InstallationId { get; set; }

    [JsonPropertyName("suggestion")]
    public string? Suggestion { get; set; }

    [JsonPropertyName("productSlug")]
    public string ProductSlug { get; set; } = string.Empty;

    [JsonPropertyName("conflictType")]
    public string ConflictType { get; set; } = string.Empty;
}

/// <summary>Ответ проверки наличия обновления для установки.</summary>
public class CheckUpdateResponse
{
    [JsonPropertyName("installationId")]
    public Guid InstallationId { get; set; }

    [JsonPropertyName("productId")]
    public Guid ProductId { get; set; }

    [JsonPropertyName("hasUpdate")]
    public bool HasUpdate { get; set; }

    [JsonPropertyName("availableVersion")]
    public string? AvailableVersion { get; set; }

    [JsonPropertyName("availableReleaseId")]
    public Guid? AvailableReleaseId { get; set; }

    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    [JsonPropertyName("distributionType")]
    public string? DistributionType { get; set; }

    [JsonPropertyName("postInstallAction")]
    public string? PostInstallAction { get; set; }

    /// <summary>
    /// Nullable, so a missing size stays null rather than reading as zero bytes.
    /// </summary>
    [JsonPropertyName("fileSize")]
    public long? FileSize { get; set; }

    /// <summary>
    /// With System.Text.Json, a timestamp ending in "Z" becomes Kind Utc, while one without an
    /// offset becomes Kind Unspecified.
    /// </summary>
    [JsonPropertyName("publishedAt")]
    public DateTime? PublishedAt { get; set; }

    [JsonPropertyName("productName")]
    public string ProductName { get; set; } = string.Empty;

    [JsonPropertyName("productSlug")]
    public string ProductSlug { get; set; } = string.Empty;

    [JsonPropertyName("currentVersion")]
    public string CurrentVersion { get; set; } = string.Empty;
}
