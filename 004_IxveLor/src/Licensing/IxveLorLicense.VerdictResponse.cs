/*
 * Carries a license verdict deserialized with System.Text.Json, with each property bound to a
 * camelCase JSON name. FeatureParser.Normalize reads IsValid, Features and FeatureLimits from it.
 */
using System.Text.Json.Serialization;

namespace Licensing;

internal class LicenseRecord
{
    [JsonPropertyName("isValid")]
    public bool IsValid { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("licenseId")]
    public Guid? LicenseId { get; set; }

    /// <summary>
    /// Nullable, so an absent or null expiresAt in the JSON stays null rather than becoming
    /// DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public DateTime? ExpiresAt { get; set; }

    [JsonPropertyName("daysRemaining")]
    public int? DaysRemaining { get; set; }

    /// <summary>
    /// On a valid record, Normalize substitutes an empty array when this is null.
    /// </summary>
    [JsonPropertyName("features")]
    public string[]? Features { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("productKey")]
    public string? ProductKey { get; set; }

    [JsonPropertyName("machineFingerprint")]
    public string? MachineFingerprint { get; set; }

    [JsonPropertyName("stableFingerprint")]
    public string? StableFingerprint { get; set; }

    /// <summary>
    /// How the verdict is bound to the machine; LicenseValidator.IsEnforced reads it.
    /// </summary>
    [JsonPropertyName("bindingMode")]
    public string? BindingMode { get; set; }

    /// <summary>
    /// Not nullable, so a payload without signedAtUtc leaves this at default(DateTime), and a JSON
    /// null here makes deserialization throw.
    /// </summary>
    [JsonPropertyName("signedAtUtc")]
    public DateTime SignedAtUtc { get; set; }

    [JsonPropertyName("cacheValidUntil")]
    public DateTime? CacheValidUntil { get; set; }

    [JsonPropertyName("planTier")]
    public string? PlanTier { get; set; }

    [JsonPropertyName("billingModel")]
    public string? BillingModel { get; set; }

    [JsonPropertyName("licenseMode")]
    public string? LicenseMode { get; set; }

    /// <summary>
    /// FeatureParser.Normalize copies this dictionary, so edits to the returned limits leave the
    /// record unchanged; null stays null.
    /// </summary>
    [JsonPropertyName("featureLimits")]
    public Dictionary<string, int>? FeatureLimits { get; set; }

    [JsonPropertyName("fallbackUntil")]
    public DateTime? FallbackUntil { get; set; }

    [JsonPropertyName("fallbackTier")]
    public string? FallbackTier { get; set; }

    [JsonPropertyName("fallbackFeatures")]
    public string[]? FallbackFeatures { get; set; }

    [JsonPropertyName("featureKeys")]
    public List<FeatureKey>? FeatureKeys { get; set; }
}
