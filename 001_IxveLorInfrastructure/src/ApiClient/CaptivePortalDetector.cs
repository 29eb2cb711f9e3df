using System.Net.Http;

namespace IxveLor.Infrastructure.ApiClient;

// Decides whether an HTTP exchange that failed / looks off was an airport
// / hotel / captive-portal interception rather than the real server.
// Pure and side-effect-free (takes a captured response + body, returns a
// verdict) so it is covered by the xUnit harness without a network.
//
// Signals (any one is enough):
//   - 407 Proxy-Authentication-Required / 511 Network-Authentication-
//     Required: a gateway is demanding the portal login itself.
//   - The final request URI's host differs from the host we addressed
//     (genuine redirect hijack by the portal).
//   - A 2xx HTML body where a JSON API response was expected (the portal
//     serves a login page with a 200 to everything).
public static class CaptivePortalDetector
{
    public const string ErrorCode = "CAPTIVE_PORTAL";

    public static bool LooksLikeForeignResponder(
        HttpResponseMessage? response, string? content, string expectedHost)
    {
        if (response is null) return false;

        // Status is checked before the host and body, so 407 and 511 count even when the body or
        // host look normal.
        var code = (int)response.StatusCode;
        if (code == 407 || code == 511) return true;

        // Reads the final request URI after redirects; an empty expectedHost or missing URI skips
        // this check instead of flagging it.
        var host = response.RequestMessage?.RequestUri?.Host;
        if (!string.IsNullOrEmpty(expectedHost)
            && !string.IsNullOrEmpty(host)
            && !string.Equals(host, expectedHost, StringComparison.OrdinalIgnoreCase))
            return true;

        // The HTML checks run only on 2xx, so a non-2xx HTML error page from the real server is
        // not treated as a portal.
        if (response.IsSuccessStatusCode)
        {
            var media = response.Content?.Headers?.ContentType?.MediaType;
            // Substring match catches text/html and application/xhtml+xml alike.
            if (!string.IsNullOrEmpty(media)
                && media.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // A JSON-API 2xx that nonetheless opens like a page.
            if (StartsLikeHtml(content)) return true;
        }

        return false;
    }

    private static bool StartsLikeHtml(string? content)
    {
        // Leading whitespace is ignored, but a byte-order mark or leading comment before the tag
        // is not, so such a page is not matched here.
        if (string.IsNullOrWhiteSpace(content)) return false;
        var c = content.TrimStart();
        return c.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
            || c.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
    }
}
