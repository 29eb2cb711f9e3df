/*
 * Adds to LicenseApiClient the three calls the SDK gateway makes for plug-ins, plus the request
 * and response shapes they serialize. Each call is a single POST through the shared
 * IxveLorApiClient. Unlike account calls such as GetUserLicensesAsync, these return the
 * ApiResponse itself rather than passing it through ToResult, so the caller gets the response
 * object exactly as the transport produced it. For sessions and usage, the action argument is
 * appended to the path as given; for example, "heartbeat" yields
 * /api/licensing/sessions/heartbeat.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Licensing;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// The licence calls the SDK gateway makes for the plug-ins: the signed verdict, concurrent sessions and usage
    /// limits. Each answer is the server's; the full response is kept so a signed refusal reaches the SDK too.
    /// </summary>
    public partial class LicenseApiClient
    {
        /// <summary>POST /api/licensing/verify — the server's signed verdict for a product key on this machine.</summary>
        public virtual Task<ApiResponse<SignedVerdictEnvelope>> VerifyLicenseAsync(LicenseVerifyRequest request, CancellationToken ct = default)
            => _apiClient.PostAsync<SignedVerdictEnvelope>("/api/licensing/verify", request, ct);

        /// <summary>POST /api/licensing/sessions/{start|heartbeat|release} — a seat of a concurrent licence.</summary>
        public virtual Task<ApiResponse<LicenseSessionGrant>> SessionAsync(string action, LicenseSessionRequest request, CancellationToken ct = default)
            => _apiClient.PostAsync<LicenseSessionGrant>("/api/licensing/sessions/" + action, request, ct);

        /// <summary>POST /api/licensing/usage/{report|current} — a usage count against the plan's limit.</summary>
        public virtual Task<ApiResponse<LicenseUsageVerdict>> UsageAsync(string action, LicenseUsageRequest request, CancellationToken ct = default)
            => _apiClient.PostAsync<LicenseUsageVerdict>("/api/licensing/usage/" + action, request, ct);
    }

    /// <summary>
    /// Body of VerifyLicenseAsync. Each JsonPropertyName fixes the camelCase wire name, so renaming
    /// a C# property does not change the JSON.
    /// </summary>
    public sealed class LicenseVerifyRequest
    {
        /// <summary>
        /// ProductKey is the only non-nullable member here; when the caller leaves it unset it is
        /// an empty string, not null.
        /// </summary>
        [JsonPropertyName("productKey")] public string ProductKey { get; set; } = string.Empty;
        [JsonPropertyName("machineFingerprint")] public string? MachineFingerprint { get; set; }
        [JsonPropertyName("componentHashes")] public string? ComponentHashes { get; set; }
        [JsonPropertyName("pluginVersion")] public string? PluginVersion { get; set; }
        [JsonPropertyName("sdkVersion")] public string? SdkVersion { get; set; }
        [JsonPropertyName("hostApplicationName")] public string? HostApplicationName { get; set; }
    }

    /// <summary>
    /// One body type serves every session action. All members are nullable, so a caller sets only
    /// the ones it fills and the rest stay null.
    /// </summary>
    public sealed class LicenseSessionRequest
    {
        [JsonPropertyName("productKey")] public string? ProductKey { get; set; }
        [JsonPropertyName("sessionToken")] public string? SessionToken { get; set; }
        [JsonPropertyName("pluginInstanceId")] public string? PluginInstanceId { get; set; }
        [JsonPropertyName("clientInfo")] public string? ClientInfo { get; set; }
        [JsonPropertyName("hostApplicationName")] public string? HostApplicationName { get; set; }
    }

    public sealed class LicenseSessionGrant
    {
        [JsonPropertyName("sessionToken")] public string? SessionToken { get; set; }
        [JsonPropertyName("sessionId")] public Guid? SessionId { get; set; }
        [JsonPropertyName("expiresAt")] public DateTime? ExpiresAt { get; set; }
        [JsonPropertyName("heartbeatIntervalSeconds")] public int? HeartbeatIntervalSeconds { get; set; }
    }

    public sealed class LicenseUsageRequest
    {
        [JsonPropertyName("productKey")] public string? ProductKey { get; set; }
        [JsonPropertyName("featureName")] public string? FeatureName { get; set; }
        [JsonPropertyName("limitCode")] public string? LimitCode { get; set; }
        [JsonPropertyName("usageCount")] public int? UsageCount { get; set; }
    }

    /// <summary>
    /// Every field is nullable, so a value the server leaves out arrives as null rather than 0 or
    /// false. Treat null as unknown, not as zero usage or a failed check.
    /// </summary>
    public sealed class LicenseUsageVerdict
    {
        [JsonPropertyName("limitValue")] public int? LimitValue { get; set; }
        [JsonPropertyName("limitCheckPassed")] public bool? LimitCheckPassed { get; set; }
        [JsonPropertyName("currentUsage")] public int? CurrentUsage { get; set; }
        [JsonPropertyName("usageLimit")] public int? UsageLimit { get; set; }
        [JsonPropertyName("usageRemaining")] public int? UsageRemaining { get; set; }
    }
}
