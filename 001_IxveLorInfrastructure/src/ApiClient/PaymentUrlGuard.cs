namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Client-side guard — external payment URLs must be HTTPS only.</summary>
public static class PaymentUrlGuard
{
    /// <summary>
    /// Returns <see langword="true"/> when <paramref name="url"/> is a valid absolute HTTPS URI.
    /// Returns <see langword="false"/> for empty/whitespace, relative URIs, or non-HTTPS schemes
    /// (http, javascript, ftp, data, etc.).
    /// </summary>
    public static bool IsHttpsUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;
        // An absolute URI is required so that relative strings and bare host names are never
        // passed to the shell.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        return string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);
    }
}
