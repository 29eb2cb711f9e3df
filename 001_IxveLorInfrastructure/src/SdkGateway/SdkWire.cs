/*
 * Defines the gateway pipe's wire format as System.Text.Json property names: the integer request
 * codes, the served protocol range, and the request and reply shapes. The request handler compares
 * each SdkRequest's ProtocolVersion with SdkProtocol, switches on its RequestType against the
 * SdkRequestType codes, and fills an SdkResponse that echoes the request's RequestId.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Request codes of the gateway pipe, as the SDK (004 Licensing/LicensingTypes.cs, whose member names do not say
/// what they do) and the AutoCAD plug-in (005 UserPanelPresenceNet48) send them.
/// </summary>
public static class SdkRequestType
{
    /// <summary>
    /// Codes are plain ints, not an enum, so an unlisted code still deserializes and the handler
    /// answers it with UnknownRequestType. A code changed here no longer matches what the SDK and
    /// plug-in send.
    /// </summary>
    public const int UpdateCheck = 21;
    public const int Navigate = 41;
    public const int LicenseCheck = 50;
    public const int Refresh = 54;
    public const int StartSession = 60;
    public const int SessionHeartbeat = 61;
    public const int ReleaseSession = 62;
    public const int ReportUsage = 65;
    public const int GetUsage = 66;
    public const int RegisterPlugin = 80;
    public const int UnregisterPlugin = 81;
    public const int PluginHeartbeat = 82;
    public const int Ping = 99;
}

/// <summary>The protocol versions the gateway serves (004 Licensing/PipeDefaults.cs).</summary>
public static class SdkProtocol
{
    /// <summary>
    /// The handler serves a request only when MinVersion &lt;= ProtocolVersion &lt;= Version. For
    /// example, 3 and 4 are served, while 2 or 5 gets a failure with IsVersionMismatch set.
    /// </summary>
    public const int Version = 4;
    public const int MinVersion = 3;
}

/// <summary>One request on the gateway pipe; the shape of the SDK's Licensing/LicenseRequest.cs.</summary>
public sealed class SdkRequest
{
    [JsonPropertyName("requestId")] public string? RequestId { get; set; }
    [JsonPropertyName("requestType")] public int RequestType { get; set; }
    /// <summary>
    /// A request that omits this deserializes as 0, which is below MinVersion, so it is refused as
    /// a version mismatch.
    /// </summary>
    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; set; }
    [JsonPropertyName("productKey")] public string? ProductKey { get; set; }
    [JsonPropertyName("pluginVersion")] public string? PluginVersion { get; set; }
    [JsonPropertyName("featureName")] public string? FeatureName { get; set; }
    /// <summary>
    /// RegisterPlugin refuses a blank id, and PluginHeartbeat fails for an id that was never
    /// registered. UnregisterPlugin accepts any value.
    /// </summary>
    [JsonPropertyName("pluginInstanceId")] public string? PluginInstanceId { get; set; }
    [JsonPropertyName("hostApplicationName")] public string? HostApplicationName { get; set; }
    [JsonPropertyName("hostProcessId")] public int? HostProcessId { get; set; }
    [JsonPropertyName("data")] public Dictionary<string, string>? Data { get; set; }
    /// <summary>
    /// On Refresh, this product is evicted from the licence cache first; without a ProductKey the
    /// reply is a bare success. On UpdateCheck, it skips resolving the product id from the key in
    /// the catalogue.
    /// </summary>
    [JsonPropertyName("productId")] public Guid? ProductId { get; set; }
    [JsonPropertyName("sessionToken")] public string? SessionToken { get; set; }
    [JsonPropertyName("limitCode")] public string? LimitCode { get; set; }
    [JsonPropertyName("actualValue")] public int? ActualValue { get; set; }
    [JsonPropertyName("clientInfo")] public string? ClientInfo { get; set; }
    [JsonPropertyName("usageCount")] public int? UsageCount { get; set; }
    [JsonPropertyName("machineFingerprint")] public string? MachineFingerprint { get; set; }
    [JsonPropertyName("componentHashes")] public string? ComponentHashes { get; set; }
    [JsonPropertyName("sdkVersion")] public string? SdkVersion { get; set; }
    /// <summary>
    /// Blank or whitespace raises ShowWindowRequested; otherwise the trimmed text is raised as
    /// NavigationRequested.
    /// </summary>
    [JsonPropertyName("navigateTo")] public string? NavigateTo { get; set; }
}

/// <summary>The reply to one request; the shape of the SDK's Licensing/LicenseResponse.cs. Unset members are not sent.</summary>
public sealed class SdkResponse
{
    [JsonPropertyName("requestId")] public string? RequestId { get; set; }
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("errorCode")] public string? ErrorCode { get; set; }
    [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; set; }
    /// <summary>
    /// Every reply carries Version, including replies to requests made at MinVersion.
    /// </summary>
    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; set; } = SdkProtocol.Version;
    [JsonPropertyName("isValid")] public bool IsValid { get; set; }
    /// <summary>
    /// Holds the verdict's status cast to int; it is left null on the session, usage and update
    /// replies.
    /// </summary>
    [JsonPropertyName("status")] public int? Status { get; set; }
    [JsonPropertyName("licenseId")] public Guid? LicenseId { get; set; }
    [JsonPropertyName("expiresAt")] public DateTime? ExpiresAt { get; set; }
    [JsonPropertyName("daysRemaining")] public int? DaysRemaining { get; set; }
    [JsonPropertyName("features")] public List<string>? Features { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("isOfflineMode")] public bool IsOfflineMode { get; set; }
    /// <summary>
    /// True when the verdict came from a lease rather than a fresh server answer.
    /// </summary>
    [JsonPropertyName("isFromStaleCache")] public bool IsFromStaleCache { get; set; }
    /// <summary>
    /// This field and the four after it are copied unchanged from the verdict's envelope, and stay
    /// null when there is no envelope.
    /// </summary>
    [JsonPropertyName("signedPayload")] public string? SignedPayload { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
    [JsonPropertyName("signedAt")] public DateTime? SignedAt { get; set; }
    [JsonPropertyName("keyVersion")] public int? KeyVersion { get; set; }
    [JsonPropertyName("publicKey")] public string? PublicKey { get; set; }
    [JsonPropertyName("hasUpdate")] public bool HasUpdate { get; set; }
    [JsonPropertyName("availableVersion")] public string? AvailableVersion { get; set; }
    [JsonPropertyName("publishedAt")] public DateTime? PublishedAt { get; set; }
    [JsonPropertyName("changelog")] public string? Changelog { get; set; }
    /// <summary>
    /// Set only on UpdateCheck replies, from an outcome classified over one product: either checked
    /// or failed.
    /// </summary>
    [JsonPropertyName("completeness")] public int? Completeness { get; set; }
    [JsonPropertyName("canRefreshLicenses")] public bool CanRefreshLicenses { get; set; }
    /// <summary>
    /// Set only when the request's protocol is outside the served range.
    /// </summary>
    [JsonPropertyName("isVersionMismatch")] public bool IsVersionMismatch { get; set; }
    [JsonPropertyName("minRequiredSdkVersion")] public string? MinRequiredSdkVersion { get; set; }
    [JsonPropertyName("planTier")] public string? PlanTier { get; set; }
    [JsonPropertyName("billingModel")] public string? BillingModel { get; set; }
    [JsonPropertyName("licenseMode")] public string? LicenseMode { get; set; }
    [JsonPropertyName("featureLimits")] public Dictionary<string, int>? FeatureLimits { get; set; }
    /// <summary>
    /// If the server's grant has no token, the reply echoes the token the request sent.
    /// </summary>
    [JsonPropertyName("sessionToken")] public string? SessionToken { get; set; }
    [JsonPropertyName("sessionId")] public Guid? SessionId { get; set; }
    [JsonPropertyName("sessionExpiresAt")] public DateTime? SessionExpiresAt { get; set; }
    [JsonPropertyName("heartbeatIntervalSeconds")] public int? HeartbeatIntervalSeconds { get; set; }
    [JsonPropertyName("limitValue")] public int? LimitValue { get; set; }
    [JsonPropertyName("limitCheckPassed")] public bool? LimitCheckPassed { get; set; }
    [JsonPropertyName("currentUsage")] public int? CurrentUsage { get; set; }
    [JsonPropertyName("usageLimit")] public int? UsageLimit { get; set; }
    [JsonPropertyName("usageRemaining")] public int? UsageRemaining { get; set; }
    /// <summary>
    /// Filled from the verdict payload's feature keys, with feature, kid and material copied for
    /// each one.
    /// </summary>
    [JsonPropertyName("featureKeys")] public List<FeatureKeyWire>? FeatureKeys { get; set; }
}
