using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The product's licensing mode as the catalog sends it (the member names of
/// <see cref="ProductLicensingMode"/>).
/// </summary>
public static class LicensingModes
{
    /// <summary>
    /// Bought on the studio's site but installed and renewed through the panel
    /// (<c>ExternalLicense</c>); <c>ExternalOnly</c>, <c>IxveLor</c> and null are not.
    /// </summary>
    public static bool IsExternalLicense(string? licensingMode)
        => licensingMode == nameof(ProductLicensingMode.ExternalLicense);
}
