/*
 * Carries the JSON description of one downloadable release, with each property bound to a fixed
 * camelCase key. The three required strings default to empty, and the hash, size and signature
 * fields default to null.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Updates
{
    public sealed class AppReleasePackage
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("channel")]
        public string Channel { get; set; } = string.Empty;

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        /// <summary>
        /// Nullable, so a document that omits the size yields null rather than zero.
        /// </summary>
        [JsonPropertyName("downloadSize")]
        public long? DownloadSize { get; set; }

        [JsonPropertyName("signature")]
        public string? Signature { get; set; }

        [JsonPropertyName("signatureKeyVersion")]
        public int? SignatureKeyVersion { get; set; }
    }
}
