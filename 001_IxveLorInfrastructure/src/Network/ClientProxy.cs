using System.Net;
using System.Net.Http;

namespace IxveLor.Infrastructure.Network;

/// <summary>
/// HttpClient handler that honours the system default proxy.
/// </summary>
public static class ClientProxy
{
    public static HttpClientHandler CreateHandler() => new()
    {
        UseProxy              = true,
        DefaultProxyCredentials = CredentialCache.DefaultCredentials
    };

    /// <summary>
    /// Every call creates a new handler and connection pool, so callers should reuse the returned
    /// client.
    /// </summary>
    public static HttpClient CreateClient() => new(CreateHandler());
}
