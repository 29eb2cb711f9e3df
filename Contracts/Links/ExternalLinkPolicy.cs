namespace IxveLor.Contracts.Links;

/// <summary>Which links may be shown as links or handed to the OS shell: absolute https URLs with a host.</summary>
public static class ExternalLinkPolicy
{
    public static bool IsAllowed(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && !string.IsNullOrEmpty(uri.Host);
    }
}
