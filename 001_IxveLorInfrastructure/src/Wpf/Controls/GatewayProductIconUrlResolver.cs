namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// The URL schemes under which product artwork is served over the network: those go through the
/// shared disk cache (<see cref="CachedIconImage"/>, with ETag revalidation); any other scheme
/// (pack, file) is loaded directly.
/// </summary>
public static class GatewayProductIconUrlResolver
{
    /// <summary>The gateway's own scheme.</summary>
    public const string GatewayScheme = "https";

    /// <summary>Plain HTTP, as a local or test server serves the artwork.</summary>
    public const string CastleScheme = "http";
}
