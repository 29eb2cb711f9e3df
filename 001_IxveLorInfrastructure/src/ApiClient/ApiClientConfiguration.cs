namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Where and how <see cref="IxveLorApiClient"/> talks to the server.
/// </summary>
public class ApiClientConfiguration
{
    /// <summary>Server root, e.g. <c>https://api.example</c>; request paths are appended to it.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Asks for relaxed certificate checks. Certificates always go through
    /// <see cref="UrlSafety.AcceptsCertificate"/>, which relaxes them for loopback only.
    /// </summary>
    public bool IgnoreSslErrors { get; set; }
}
