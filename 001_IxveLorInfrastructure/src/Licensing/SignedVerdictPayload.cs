using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Licensing
{
    /// <summary>
    /// The verdict fields the server signed. Parsed only after the envelope
    /// signature verified.
    /// </summary>
    public sealed class SignedVerdictPayload
    {
        [JsonPropertyName("isValid")]
        public bool IsValid { get; set; }

        [JsonPropertyName("errorCode")]
        public string? ErrorCode { get; set; }

        [JsonPropertyName("cacheValidUntil")]
        public DateTime? CacheValidUntil { get; set; }

        [JsonPropertyName("planTier")]
        public string? PlanTier { get; set; }

        [JsonPropertyName("billingModel")]
        public string? BillingModel { get; set; }

        [JsonPropertyName("licenseMode")]
        public string? LicenseMode { get; set; }

        [JsonPropertyName("features")]
        public List<string>? Features { get; set; }

        [JsonPropertyName("productKey")]
        public string? ProductKey { get; set; }

        // Further fields the backend signs; their meaning matches the unsigned response.
        [JsonPropertyName("licenseId")]
        public Guid? LicenseId { get; set; }

        [JsonPropertyName("status")]
        public int? Status { get; set; }

        [JsonPropertyName("expiresAt")]
        public DateTime? ExpiresAt { get; set; }

        [JsonPropertyName("daysRemaining")]
        public int? DaysRemaining { get; set; }

        [JsonPropertyName("featureLimits")]
        public Dictionary<string, int>? FeatureLimits { get; set; }

        [JsonPropertyName("machineFingerprint")]
        public string? MachineFingerprint { get; set; }

        [JsonPropertyName("featureKeys")]
        public List<ApiClient.FeatureKeyDto>? FeatureKeys { get; set; }

        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Deserialize the signed payload. Returns null if the payload is missing or
        /// not valid JSON. The <c>isValid</c> value is read through
        /// <see cref="ReadIsValid"/>.
        /// </summary>
        public static SignedVerdictPayload? Parse(string? signedPayload)
        {
            // A blank or whitespace payload reads as no payload rather than reaching the parser,
            // which would throw.
            if (string.IsNullOrWhiteSpace(signedPayload)) return null;
            try
            {
                // Names match case-insensitively here, so the isValid property may come from a
                // differently cased key; ReadIsValid is the exact, first-key reading.
                return JsonSerializer.Deserialize<SignedVerdictPayload>(signedPayload, Options);
            }
            catch (JsonException)
            {
                // Malformed JSON yields null rather than a payload with default fields, so IsValid
                // never defaults to false on a half-parsed object.
                return null;
            }
        }

        /// <summary>
        /// The signed payload's <c>isValid</c> value, taken from the first
        /// <c>isValid</c> key. A missing key, a non-boolean value or a payload that is
        /// not a JSON object yields null.
        /// </summary>
        public static bool? ReadIsValid(string? signedPayload)
        {
            if (string.IsNullOrWhiteSpace(signedPayload)) return null;
            try
            {
                // The document is disposed before returning, and only value kinds are read from
                // it, so nothing escapes the using scope.
                using var document = JsonDocument.Parse(signedPayload);
                // An array, string or number at the root has no keys and is treated as no verdict.
                if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // An exact, case-sensitive name match.
                    if (!string.Equals(property.Name, "isValid", StringComparison.Ordinal))
                        continue;
                    // Only a JSON true or false counts; a string such as "true" or a number 1
                    // yields null, not a grant.
                    return property.Value.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => null,
                    };
                }
                // No exactly named key, including only differently cased ones, yields null.
                return null;
            }
            catch (JsonException)
            {
                // Malformed JSON yields null, the same as a missing key.
                return null;
            }
        }
    }
}
