namespace IxveLor.Contracts.Licensing;

/// <summary>
/// The central service's signing keys, by SHA-256 thumbprint. The code base holds no key text, so
/// the table is empty: no thumbprint is trusted, no PEM is known, and every signed verdict that
/// needs one of these keys is rejected.
/// </summary>
public static class TrustedCentralSigningKeys
{
    private static readonly Dictionary<string, (int Version, string Pem)> Keys =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Key version of a trusted thumbprint; null when the thumbprint is not trusted.</summary>
    public static int? VersionOf(string? thumbprint) =>
        thumbprint != null && Keys.TryGetValue(thumbprint, out var key) ? key.Version : null;

    /// <summary>PEM of a trusted thumbprint; null when the thumbprint is not trusted.</summary>
    public static string? PemOf(string? thumbprint) =>
        thumbprint != null && Keys.TryGetValue(thumbprint, out var key) ? key.Pem : null;

    /// <summary>Version 1 keys sign with PKCS#1 v1.5 padding, later versions with PSS.</summary>
    public static bool UsesPss(int version) => version >= 2;
}
