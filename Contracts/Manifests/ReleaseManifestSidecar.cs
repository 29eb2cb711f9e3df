using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveLor.Contracts.Manifests;

/// <summary>
/// The signed sidecar of a release manifest: the SHA-256 (lowercase hex) of the canonical manifest
/// and of the bundle, the signing key version, and the base64 RSA signature over the canonical
/// JSON of <see cref="ToSignaturePayload"/>.
/// </summary>
public sealed class ReleaseManifestSidecar
{
    [JsonPropertyName("manifestSha256")] public string ManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("bundleSha256")] public string BundleSha256 { get; set; } = string.Empty;
    [JsonPropertyName("keyVersion")] public int KeyVersion { get; set; }
    [JsonPropertyName("signature")] public string Signature { get; set; } = string.Empty;

    /// <summary>The signed part of the sidecar: everything but the signature.</summary>
    public ReleaseManifestSignaturePayload ToSignaturePayload() => new()
    {
        ManifestSha256 = ManifestSha256,
        BundleSha256 = BundleSha256,
        KeyVersion = KeyVersion,
    };
}

public sealed class ReleaseManifestSignaturePayload
{
    [JsonPropertyName("manifestSha256")] public string ManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("bundleSha256")] public string BundleSha256 { get; set; } = string.Empty;
    [JsonPropertyName("keyVersion")] public int KeyVersion { get; set; }
}

/// <summary>The signed description of a panel release (the app update package).</summary>
public sealed class AppReleaseSignaturePayload
{
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("channel")] public string Channel { get; set; } = string.Empty;
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("keyVersion")] public int KeyVersion { get; set; }
}

public static class ManifestJsonOptions
{
    /// <summary>
    /// Serializes a payload before <c>JsonCanonicalizer</c>: compact, nulls kept, so signer and
    /// verifier produce the same bytes.
    /// </summary>
    public static readonly JsonSerializerOptions CanonicalSigning = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
