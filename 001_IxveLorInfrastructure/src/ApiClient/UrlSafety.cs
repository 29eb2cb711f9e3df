using System.Net;
using System.Net.Http;
using System.Net.Security;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Loopback URL checks, including the one place certificate validation is relaxed: only for
/// requests aimed at this machine.
/// </summary>
/// <remarks>
/// A certificate that names the host and chains to a trusted root is always accepted; a
/// remote host presenting any error is refused.
/// </remarks>
public static class UrlSafety
{
    /// <summary>True when <paramref name="url"/> is an absolute HTTP(S) URL aimed at loopback.</summary>
    /// <remarks>
    /// Schemes other than http/https (<c>file://</c>, custom protocol handlers, <c>data:</c>)
    /// never qualify.
    /// </remarks>
    public static bool IsLocalhostUrl(string? url)
    {
        // TryCreate with UriKind.Absolute rejects relative input, so "/api" is never treated as
        // local.
        if (string.IsNullOrWhiteSpace(url)) return false;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && IsLoopback(uri);
    }

    /// <summary>
    /// <c>HttpClientHandler.ServerCertificateCustomValidationCallback</c>.
    /// </summary>
    /// <remarks>
    /// A clean chain and name is accepted unconditionally; any policy error is accepted only
    /// for a request aimed at loopback.
    /// </remarks>
    public static bool AcceptsCertificate(HttpRequestMessage? request, SslPolicyErrors errors)
        => errors == SslPolicyErrors.None || IsLoopback(request?.RequestUri);

    /// <summary>
    /// True when <paramref name="uri"/> is an HTTP(S) URI aimed at the loopback of this machine,
    /// whether named <c>localhost</c> or by a loopback IP address.
    /// </summary>
    /// <remarks>
    /// A bracketed IPv6 host such as <c>[::1]</c> is unwrapped before the checks; any other
    /// spelling falls back to <see cref="Uri.IsLoopback"/>.
    /// </remarks>
    public static bool IsLoopback(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri) return false;
        // The scheme is checked before the host, so a file or custom-scheme URI naming localhost
        // still returns false.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            return false;

        var host = uri.Host;
        // Uri.Host keeps the brackets around an IPv6 literal, and IPAddress.TryParse would reject
        // them; "[::1]" becomes "::1". The length test stops a lone "[" from being sliced.
        if (host.Length > 1 && host[0] == '[' && host[^1] == ']') host = host[1..^1];

        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (IPAddress.TryParse(host, out var address)) return IPAddress.IsLoopback(address);

        // BCL host normalisation stays the backstop for a spelling not covered above.
        return uri.IsLoopback;
    }
}
