namespace IxveLor.Infrastructure.ApiClient;

using System.Text.Json.Serialization;

// The logout / refresh bodies are the ONE place a live token leaves
// memory (to the enforcer, over TLS, as a JSON body — never a URL, a
// header, or an argv). They are tiny shell-local records kept out of the
// platform implementation so the wire shape is visible and greppable.
public sealed class LiveRefreshBody
{
    /// <summary>
    /// The token is read through the delegate each time the property is serialized, so the body
    /// carries whatever value is current at send time, not at construction.
    /// </summary>
    private readonly Func<string> _current;
    public LiveRefreshBody(Func<string> current) => _current = current;

    [JsonPropertyName("refreshToken")]
    public string RefreshToken => _current();
}

internal sealed class LiveTerminateBody
{
    private readonly Func<string> _current;
    public LiveTerminateBody(Func<string> current) => _current = current;

    /// <summary>
    /// The JSON name differs from the refresh body's "refreshToken"; the two shapes are not
    /// interchangeable.
    /// </summary>
    [JsonPropertyName("currentRefreshToken")]
    public string CurrentRefreshToken => _current();
}
