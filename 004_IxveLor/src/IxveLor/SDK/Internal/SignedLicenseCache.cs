/*
 * A JSON record of a signed license payload with its signature, key version, cache validity and
 * clock-tracking values, each stored under the camelCase name given in its attribute.
 */
using System;
using System.Text.Json.Serialization;

namespace IxveLor.SDK.Internal;

internal class SignedLicenseCache
{
    [JsonPropertyName("payload")]
    public string Payload { get; set; } = string.Empty;

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;

    [JsonPropertyName("signedAt")]
    public DateTime SignedAt { get; set; }

    [JsonPropertyName("keyVersion")]
    public int KeyVersion { get; set; }

    [JsonPropertyName("productKey")]
    public string ProductKey { get; set; } = string.Empty;

    [JsonPropertyName("cacheValidUntil")]
    public DateTime CacheValidUntil { get; set; }

    [JsonPropertyName("certificateThumbprint")]
    public string? CertificateThumbprint { get; set; }

    [JsonPropertyName("clockHighWaterUtc")]
    public DateTime? ClockHighWaterUtc { get; set; }

    [JsonPropertyName("clockLastSeenUtc")]
    public DateTime? ClockLastSeenUtc { get; set; }

    [JsonPropertyName("clockBackwardTicks")]
    public long ClockBackwardTicks { get; set; }
}
