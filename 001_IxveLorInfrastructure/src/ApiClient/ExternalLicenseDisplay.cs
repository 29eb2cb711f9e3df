using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Texts for a product licensed on the studio's site (<c>ExternalLicense</c>): the panel holds no
/// licence for it, so the card shows the licence's origin and the site's price instead of a plan.
/// </summary>
public static class ExternalLicenseDisplay
{
    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>The badge «licence from the studio's site».</summary>
    public static string LicenceStatus => Loc["Catalog_ExternalLicense"];

    /// <summary>
    /// The site's price with its currency (roubles when none is given); without a price, the
    /// «price on the studio's site» line.
    /// </summary>
    public static string? PriceLine(CatalogPriceFromDto? externalPrice)
        => externalPrice == null
            ? Loc["Catalog_ExternalPriceOnSite"]
            : MoneyText.Number(externalPrice.Amount) + " " + (string.IsNullOrEmpty(externalPrice.Currency) ? "₽" : externalPrice.Currency);

    /// <summary>
    /// The installed product's status for an external licence, which the panel cannot check:
    /// the licence badge, unless the product is blocked (then null, and the usual status stands).
    /// </summary>
    public static string? InstalledStatusOverride(string? licensingMode, bool isProductBlocked)
        => LicensingModes.IsExternalLicense(licensingMode) && !isProductBlocked ? LicenceStatus : null;
}
