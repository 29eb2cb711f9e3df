using System;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Licensing
{
    /// <summary>
    /// The signed verdict envelope — a wire/persisted DTO carrying the signature
    /// block along with the signed verdict.
    /// </summary>
    public sealed class SignedVerdictEnvelope
    {
        /// <summary>
        /// The JSON text that was signed. Opaque to clients — never re-serialized.
        /// </summary>
        [JsonPropertyName("signedPayload")]
        public string? SignedPayload { get; set; }

        /// <summary>The signature over <see cref="SignedPayload"/>.</summary>
        [JsonPropertyName("signature")]
        public string? Signature { get; set; }

        /// <summary>Thumbprint of the signing key.</summary>
        [JsonPropertyName("publicKeyThumbprint")]
        public string? PublicKeyThumbprint { get; set; }

        /// <summary>When the server signed this verdict. May be absent.</summary>
        [JsonPropertyName("signedAt")]
        public DateTime? SignedAt { get; set; }

        /// <summary>The signing key as PEM. May be absent.</summary>
        [JsonPropertyName("publicKeyPem")]
        public string? PublicKeyPem { get; set; }

        /// <summary>The signing key version. May be absent.</summary>
        [JsonPropertyName("keyVersion")]
        public int? KeyVersion { get; set; }

        /// <summary>Client-side cache key — the license product key this verdict was verified for.</summary>
        [JsonPropertyName("productKey")]
        public string ProductKey { get; set; } = string.Empty;

        /// <summary>Client-side save time (UTC), stamped on creation.</summary>
        [JsonPropertyName("savedAt")]
        public DateTime SavedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// A verdict is usable only when both halves are present — a half-written or
        /// truncated envelope must read as no verdict, never as a grant.
        /// </summary>
        [JsonIgnore]
        public bool IsUsable =>
            !string.IsNullOrEmpty(SignedPayload) && !string.IsNullOrEmpty(Signature);

        /// <summary>The product id. May be absent.</summary>
        [JsonPropertyName("productId")]
        public Guid? ProductId { get; set; }

        /// <summary>The product name. May be absent.</summary>
        [JsonPropertyName("productName")]
        public string? ProductName { get; set; }
    }
}
