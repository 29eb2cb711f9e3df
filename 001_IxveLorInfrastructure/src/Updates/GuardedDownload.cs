using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Открытие URL с проверкой КАЖДОГО хопа редиректа по белому списку хостов:
/// конечный адрес после редиректов принятым не считается.
/// </summary>
public static class GuardedDownload
{
    /// <summary>
    /// With hop counting from 0 to MaxHops, there is one initial request plus up to 5 redirects.
    /// </summary>
    private const int MaxHops = 5;

    public static async Task<HttpResponseMessage> OpenAsync(
        HttpClient client, string url, IReadOnlyList<string> allowedHosts,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(allowedHosts);

        // The first address is validated before any request is sent.
        var current = Check(url, allowedHosts, "Download_TargetUrlRefusedFmt");

        for (var hop = 0; hop <= MaxHops; hop++)
        {
            // Redirect-хопы проверяются этим циклом, поэтому автоперенаправление у клиента
            // должно быть выключено: иначе HttpClient пройдёт редиректы мимо проверки.
            var response = await client.GetAsync(
                current, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            // Предохранитель: если автоперенаправление всё-таки сработало
            // — адрес итогового ответа не должен выпадать из списка.
            var served = response.RequestMessage?.RequestUri;
            // The host actually served is checked again in case the client followed redirects on
            // its own.
            if (served is not null && !DownloadUrlGuard.IsAllowed(served.ToString(), allowedHosts, out _))
            {
                response.Dispose();
                throw Refused("Download_ResponseFromDisallowedHostFmt", served.ToString());
            }

            // Any status other than a redirect, errors included, goes back to the caller, who must
            // dispose it.
            if (!IsRedirect(response.StatusCode))
                return response;

            // Location сверяется ровно так же, как первый адрес.
            var location = response.Headers.Location;
            response.Dispose();
            if (location is null)
                throw Refused("Download_RedirectWithoutLocationFmt", current.ToString());

            // A relative Location is resolved against the current hop, not the original URL.
            var next = location.IsAbsoluteUri ? location : new Uri(current, location);
            current = Check(next.ToString(), allowedHosts, "Download_RedirectRefusedFmt");
        }

        // The loop ran out of hops while still redirecting.
        throw Refused("Download_TooManyRedirectsFmt", url);
    }

    private static Uri Check(string url, IReadOnlyList<string> allowedHosts, string refusalKey)
    {
        // The null check guards the out parameter, which IsAllowed sets only on success.
        if (!DownloadUrlGuard.IsAllowed(url, allowedHosts, out var uri) || uri is null)
            throw Refused(refusalKey, url);

        return uri;
    }

    /// <remarks>Адрес в сообщение — только redacted: в URL бывают подпись и токен.</remarks>
    private static InvalidOperationException Refused(string refusalKey, string url) =>
        new(Localization.LocalizationService.Instance.GetString(
            refusalKey, LogMasking.RedactUrl(url ?? string.Empty)));

    private static bool IsRedirect(System.Net.HttpStatusCode status) =>
        status is System.Net.HttpStatusCode.MovedPermanently    // 301
        or System.Net.HttpStatusCode.Found                       // 302
        or System.Net.HttpStatusCode.SeeOther                    // 303
        or System.Net.HttpStatusCode.TemporaryRedirect           // 307
        or System.Net.HttpStatusCode.PermanentRedirect;          // 308
}
