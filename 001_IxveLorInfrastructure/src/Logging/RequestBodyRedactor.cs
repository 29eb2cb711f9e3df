using System.Text.Json.Nodes;

namespace IxveLor.Infrastructure.Logging;

/// <summary>
/// If request / response body logging is ever enabled to debug an integration, the most dangerous
/// half is the REQUEST: it can carry the plaintext password, the current TOTP / email code and other
/// live credentials. The response half can hold access / refresh tokens and key material.
///
/// This class redacts a JSON body / payload by replacing the value of any known sensitive FIELD NAME
/// with <c>***</c>. It is a pure function (no logger dependency) so it can be unit-tested directly and
/// so both the request and the raw response path can reuse it.
///
/// Instead of regex-scrubbing the serialized string (which would also have to survive nested objects
/// and reordered keys), it parses the JSON and redacts by *field name* recursively, then
/// re-serializes compactly. An unparseable body falls back to a fixed marker — the raw body is
/// NEVER echoed, so a malformed body can't smuggle a credential past the redactor.
///
/// Body logging is OFF by default (see <see cref="IsBodyLoggingEnabled"/>).
/// </summary>
public static class RequestBodyRedactor
{
    /// <summary>Endpoint prefixes whose request &amp; response bodies must NEVER be logged. Every
    /// credentialed flow can put a token in a field whose name is not in <see cref="SensitiveFields"/>,
    /// so the whole /api/auth/ surface is matched by route instead of by field name. Every other
    /// route is unaffected.</summary>
    private static readonly string[] SensitiveEndpointPrefixes = { "/api/auth/", "api/auth/" };
    /// <summary>
    /// Prefixes are matched case-insensitively, and both the rooted and unrooted forms are listed,
    /// so "/API/Auth/login" and "api/auth/login" both count as sensitive. Null or empty returns
    /// false.
    /// </summary>
    public static bool IsSensitiveEndpoint(string endpoint)
    {
        if (string.IsNullOrEmpty(endpoint)) return false;
        foreach (var p in SensitiveEndpointPrefixes)
            if (endpoint.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    /// <summary>
    /// Field names match case-insensitively, so "Password" and "PASSWORD" are redacted as well. The
    /// value is replaced whatever its type, so a whole nested object under "secret" becomes "***".
    /// </summary>
    private static readonly HashSet<string> SensitiveFields = new(StringComparer.OrdinalIgnoreCase)
    {
        // Authentication input.
        "password", "currentPassword", "newPassword",
        // Tokens / credentials that can ride in a request or response JSON.
        // "code" is the emailed / OTP verification code.
        "refreshToken", "accessToken", "token", "code",
        // Short-lived two-factor challenge, secrets and backup codes.
        "twoFactorToken", "secret", "backupCodes",
        // Further personal / credential fields, scrubbed even if a body rides an endpoint outside
        // SensitiveEndpointPrefixes.
        "email", "apiKey", "clientSecret", "privateKey", "authorization", "pan", "cvv",
        "productKey", "machineFingerprint"
    };
    /// <summary>Body logging is OFF by default; it is enabled only when the IXVELOR_LOG_BODIES
    /// environment variable is set to <c>1</c> or <c>true</c>.</summary>
    public static bool IsBodyLoggingEnabled { get; } =
        Environment.GetEnvironmentVariable("IXVELOR_LOG_BODIES") is string v
        && (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The replacement for redacted values is a JSON string. A redacted number or object therefore
    /// changes type in the logged output.
    /// </summary>
    private const string Redacted = "***";

    /// <summary>
    /// Returns <paramref name="json"/> with every value under a sensitive field NAME replaced by
    /// <c>***</c> (recursively, so nested objects are handled). Null / blank input yields
    /// <c>&lt;empty&gt;</c>. A bare scalar or unparseable body yields the fixed
    /// <c>&lt;redacted&gt;</c> marker — the raw body is never echoed.
    /// </summary>
    public static string RedactBody(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return "<empty>";

        // Any exception here, including a parse error, leads to the fixed marker. No part of the
        // raw input reaches the result.
        try
        {
            var node = JsonNode.Parse(json);
            // The output is re-serialized compactly, so whitespace and formatting differ from the
            // input even when nothing was redacted.
            if (node is JsonObject o) { RedactObject(o); return o.ToJsonString(); }
            if (node is JsonArray a) { RedactArray(a); return a.ToJsonString(); }
            // A bare scalar body can't carry a named field — but it is also what we can't reason
            // about, so collapse it to the marker rather than trust it.
            return "<redacted>";
        }
        catch
        {
            return "<redacted>";
        }
    }

    private static void RedactObject(JsonObject obj)
    {
        // Snapshot the keys first: we mutate values in place and JsonObject iteration otherwise
        // complains if we replace a node mid-enumeration.
        var keys = new List<string>(obj.Count);
        // Keys are collected before any value is replaced. Assigning obj[key] while enumerating
        // obj would invalidate the enumerator.
        foreach (var kv in obj) keys.Add(kv.Key);

        foreach (var key in keys)
        {
            // Names are checked before recursing, so a sensitive key's subtree is replaced whole
            // and its children are never visited.
            if (SensitiveFields.Contains(key))
            {
                obj[key] = JsonValue.Create(Redacted);
                continue;
            }
            // Only objects and arrays are descended into. Scalar values under non-sensitive names
            // are left as they are.
            switch (obj[key])
            {
                case JsonObject child:
                    RedactObject(child);
                    break;
                case JsonArray childArr:
                    RedactArray(childArr);
                    break;
            }
        }
    }

    private static void RedactArray(JsonArray arr)
    {
        // Walk by index so elements can be replaced. A sensitive VALUE nested in an array can't be
        // matched by field NAME (it has none), so the only safe move is to redact every STRING
        // element of an array.
        for (var i = 0; i < arr.Count; i++)
        {
            switch (arr[i])
            {
                case JsonObject obj:
                    RedactObject(obj);
                    break;
                case JsonArray innerArr:
                    RedactArray(innerArr);
                    break;
                // Only string elements are replaced. Numbers, booleans and nulls in arrays pass
                // through, and so do strings inside objects under harmless names.
                case JsonValue val when val.TryGetValue<string>(out _):
                    arr[i] = JsonValue.Create(Redacted);
                    break;
            }
        }
    }
}
