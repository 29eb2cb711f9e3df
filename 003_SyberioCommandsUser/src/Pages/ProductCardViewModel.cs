/*
 * Holds display data for one catalog product card and derives the WPF visibilities, badge texts
 * and tooltip from it. ForProduct fills the descriptive text fields from a ProductListItem. The
 * installed, pool, novelty, licensing and favorite state is left for the caller to assign. Only
 * IsFavorite raises PropertyChanged. The derived properties are recomputed on each read.
 */
using System;
using System.ComponentModel;
using System.Windows;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Controls;

namespace Syberio.Commands.User.Pages;

public class ProductCardViewModel : INotifyPropertyChanged, ICatalogCardData
{
    public string Slug { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Developer { get; set; } = string.Empty;
    public string StudioName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? IconUrl { get; set; }
    private ProductIcon? _iconView;
    /// <summary>
    /// The icon is built once from IconUrl at size 48 and cached, so changing IconUrl after the
    /// first read does not change the icon.
    /// </summary>
    public ProductIcon IconView => _iconView ??= new ProductIcon(IconUrl, 48);
    public string Rating { get; set; } = string.Empty;
    public string Downloads { get; set; } = string.Empty;
    public string Price { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "IxveLor", which hides the licensing badge until another mode is assigned.
    /// </summary>
    public string LicensingMode { get; set; } = "IxveLor";
    public Guid StudioId { get; set; }
    private bool _isFavorite;
    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (_isFavorite == value) return;
            _isFavorite = value;
            Raise(nameof(IsFavorite));
        }
    }
    public string? ExternalPurchaseUrl { get; set; }
    public string? ExternalDownloadUrl { get; set; }
    public string PoolBadgeText { get; set; } = string.Empty;
    /// <summary>
    /// The comparison ignores case, so "ixvelor" also hides the badge.
    /// </summary>
    public Visibility LicensingBadgeVisibility =>
        string.Equals(LicensingMode, "IxveLor", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// "ExternalOnly" is matched case-sensitively and wins first. Other external license modes show
    /// the shared ExternalLicenseDisplay status, and any other mode gives empty text.
    /// </summary>
    public string LicensingBadge =>
        LicensingMode == "ExternalOnly"
            ? LocalizationService.Instance["Catalog_ExternalOnly"]
            : LicensingModes.IsExternalLicense(LicensingMode)
                ? ExternalLicenseDisplay.LicenceStatus
                : "";
    public string LicenseStatusText { get; set; } = string.Empty;
    public bool IsInPool { get; set; }
    public Visibility PoolBadgeVisibility => IsInPool ? Visibility.Visible : Visibility.Collapsed;
    public bool IsInYourSet { get; set; }
    public bool IsNew { get; set; }
    /// <summary>
    /// LicensingMode is passed into the price line but not copied onto the card, so the card keeps
    /// the "IxveLor" default until it is set. Developer and StudioName share one source: Developer
    /// falls back to localized text, StudioName to an empty string.
    /// </summary>
    public static ProductCardViewModel ForProduct(ProductListItem product) => new()
    {
        Id = product.Id, Slug = product.Slug, IconUrl = product.IconUrl, Name = product.Name,
        Developer = product.StudioName ?? LocalizationService.Instance["Catalog_UnknownDeveloper"],
        StudioId = product.StudioId,
        StudioName = product.StudioName ?? string.Empty,
        Category = product.CategoryName ?? LocalizationService.Instance["Catalog_NoCategory"],
        Description = product.ShortDescription ?? LocalizationService.Instance["Catalog_NoDescription"],
        Rating = CatalogDisplay.Rating(product.AverageRating, product.ReviewCount),
        Downloads = CatalogDisplay.Downloads(product.DownloadCount),
        Price = CatalogDisplay.CardPriceLine(product.LicensingMode, product.ExternalPrice, product.FreeTierOffered, product.PriceFrom, product.IsFree, product.Price),
    };

    public Visibility NewBadgeVisibility => IsNew ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The button is shown only when the product is not installed (checkbox visible) and the mode
    /// is not "ExternalOnly" in any casing.
    /// </summary>
    public Visibility InstallButtonVisibility =>
        SelectCheckboxVisibility == Visibility.Visible
        && !string.Equals(LicensingMode, "ExternalOnly", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;
    public bool IsInstalled { get; set; }
    public Visibility InstalledBadgeVisibility => IsInstalled ? Visibility.Visible : Visibility.Collapsed;
    public bool IsInstalledBySessionLocalOnly { get; set; }
    public bool IsSelected { get; set; }
    /// <summary>
    /// Installed products cannot be selected, which also hides the install button.
    /// </summary>
    public Visibility SelectCheckboxVisibility => IsInstalled ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The on-disk text is chosen when the installed state rests only on a local find during this
    /// session.
    /// </summary>
    public string InstalledTooltip => IsInstalledBySessionLocalOnly
        ? LocalizationService.Instance["Product_BasisFoundOnDisk"]
        : LocalizationService.Instance["Catalog_InstalledTooltip"];

    /// <summary>
    /// Both an external mode and a non-empty purchase URL are needed. For example, "ExternalOnly"
    /// with a null URL stays collapsed.
    /// </summary>
    public Visibility GoToWebsiteVisibility =>
        (LicensingMode == "ExternalOnly"
         || LicensingModes.IsExternalLicense(LicensingMode))
        && !string.IsNullOrEmpty(ExternalPurchaseUrl)
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Direct download is offered only for "ExternalOnly" products that carry a download URL.
    /// </summary>
    public Visibility DownloadVisibility =>
        LicensingMode == "ExternalOnly"
        && !string.IsNullOrEmpty(ExternalDownloadUrl)
            ? Visibility.Visible : Visibility.Collapsed;
    public BadgeTone LicenseBadgeTone { get; set; }
    public string? LicenseExpiryText { get; set; }
    public Visibility LicenseExpiryVisibility => !string.IsNullOrEmpty(LicenseExpiryText) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// This is set directly and starts collapsed; it is independent of the derived
    /// LicensingBadgeVisibility.
    /// </summary>
    public Visibility LicenseBadgeVisibility { get; set; } = Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
