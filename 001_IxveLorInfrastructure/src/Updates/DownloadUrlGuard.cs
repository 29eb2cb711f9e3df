using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Белый список хостов для URL, открываемых по сигналу сервера, и для URL PKG
/// при скачивании.
/// </summary>
public static class DownloadUrlGuard
{
    /// <summary>
    /// Хост объектного хранилища, из которого отдаётся установщик.
    /// </summary>
    public const string YandexObjectStorageHost = "storage.yandexcloud.net";

    /// <summary>
    /// Хосты: хранилище установщика; хост сервера из конфигурации (кроме
    /// localhost/loopback); дополнительные хосты.
    /// </summary>
    public static IReadOnlyList<string> BuildAllowedHosts(
        ApiClientConfiguration? apiConfig = null,
        IReadOnlyList<string>? extraHosts = null)
    {
        // The installer storage host is always allowed, even without configuration.
        var hosts = new List<string>(4) { YandexObjectStorageHost };

        // A local or loopback server host is not added, so a development configuration does not
        // widen the list.
        if (apiConfig is not null
            && !string.IsNullOrWhiteSpace(apiConfig.BaseUrl)
            && Uri.TryCreate(apiConfig.BaseUrl, UriKind.Absolute, out var baseUri)
            && !string.IsNullOrEmpty(baseUri.Host)
            && !IsLocalhostOrLoopback(baseUri.Host))
        {
            hosts.Add(baseUri.Host);
        }

        if (extraHosts is not null)
        {
            foreach (var host in extraHosts)
            {
                // Blank extra hosts are dropped and the rest are trimmed; duplicates are harmless
                // for the lookup below.
                if (!string.IsNullOrWhiteSpace(host))
                    hosts.Add(host.Trim());
            }
        }

        return hosts.AsReadOnly();
    }

    /// <summary>
    /// Принимаются только абсолютные https-ссылки на хосты из белого списка.
    /// </summary>
    public static bool IsAllowed(
        string? url,
        IReadOnlyList<string> allowedHosts,
        out Uri? parsedUri)
    {
        parsedUri = null;

        if (string.IsNullOrWhiteSpace(url))
            return false;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        // Only https is accepted; an http link to an allowed host is still refused.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        foreach (var allowed in allowedHosts)
        {
            // The comparison is an exact host match with no subdomain matching, so a host like
            // "x.storage.yandexcloud.net" does not pass.
            if (string.Equals(uri.Host, allowed, StringComparison.OrdinalIgnoreCase))
            {
                parsedUri = uri;
                return true;
            }
        }

        return false;
    }

    private static bool IsLocalhostOrLoopback(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || host == "127.0.0.1"
        || host == "::1";
}
