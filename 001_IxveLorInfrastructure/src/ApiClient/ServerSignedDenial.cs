using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The server-signed denial document embedded (JSON) in the
/// <c>signedDenial</c> field of an RFC 7807 error response.
///
/// The client verifies <see cref="SignedPayload"/> / <see cref="Signature"/>
/// against the key identified by <see cref="KeyVersion"/> before honouring
/// anything it asserts. Absence of the field is legitimate and must not be
/// treated as forgery.
/// </summary>
public sealed class ServerSignedDenial
{
    /// <summary>
    /// Key looked up in the RFC 7807 error-field map; TryRead depends on this exact spelling.
    /// </summary>
    internal const string FieldName = "signedDenial";

    /// <summary>The signed inner payload.</summary>
    [JsonPropertyName("signedPayload")]
    public string SignedPayload { get; set; } = string.Empty;

    /// <summary>Signature over the payload under the key of the version below.</summary>
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;

    /// <summary>
    /// The signing material's key version, so the client can select the
    /// right key without having to try every key against every denial.
    /// </summary>
    [JsonPropertyName("keyVersion")]
    public int KeyVersion { get; set; }

    /// <summary>
    /// The time (UTC) the server signed the denial.
    /// </summary>
    [JsonPropertyName("signedAt")]
    public DateTime SignedAt { get; set; }

    /// <summary>
    /// Parses the <c>signedDenial</c> field out of an RFC 7807
    /// error-field map. Returns null when the field is absent or does not
    /// decode to a structurally complete document.
    /// </summary>
    public static ServerSignedDenial? TryRead(
        IReadOnlyDictionary<string, string>? errorFields)
    {
        // A null map, a missing key and a whitespace-only value all mean "no denial", never
        // forgery.
        if (errorFields is null
            || !errorFields.TryGetValue(FieldName, out var raw)
            || string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Every failure below yields null, so callers see one outcome for absent, empty, malformed
        // or incomplete input.
        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<ServerSignedDenial>(
                raw, ApiClientJsonOptions.Default);
            // Deserialization can succeed with fields missing, leaving empty defaults; without
            // payload and signature there is nothing to verify, so the document counts as absent.
            if (parsed is null
                || string.IsNullOrEmpty(parsed.SignedPayload)
                || string.IsNullOrEmpty(parsed.Signature))
            {
                return null;
            }
            return parsed;
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparseable blob: treat exactly like an absent field.
            return null;
        }
    }
}
