namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Filter of the storefront list (GET /api/catalog/products); null fields are not sent.
/// </summary>
public class ProductFilter
{
    public string? Search { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? StudioId { get; set; }
    public string? LicensingMode { get; set; }
    public bool? IsFreeOnly { get; set; }
    public string? SortBy { get; set; }
    public bool SortDescending { get; set; }
    /// <summary>Marketing years of the AutoCAD releases a product must support (the "for my AutoCAD" filter).</summary>
    public IReadOnlyList<string>? CompatAutoCADVersions { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// A storefront category (GET /api/catalog/categories).
/// </summary>
public class CategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// "From" price of a product card: the cheapest paid offer, its tier and period.
/// </summary>
public class CatalogPriceFromDto
{
    public decimal Amount { get; set; }
    public string? Currency { get; set; }
    public string? Period { get; set; }
    public string? Tier { get; set; }
}

/// <summary>
/// One product card of the storefront list.
/// </summary>
public class ProductListItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? ShortDescription { get; set; }
    public string? IconUrl { get; set; }
    public Guid StudioId { get; set; }
    public string StudioName { get; set; } = string.Empty;
    public string? CategoryName { get; set; }
    public string? LicensingMode { get; set; }
    public bool IsFree { get; set; }
    public decimal? Price { get; set; }
    public CatalogPriceFromDto? PriceFrom { get; set; }
    public CatalogPriceFromDto? ExternalPrice { get; set; }
    public bool? FreeTierOffered { get; set; }
    public string? ExternalPurchaseUrl { get; set; }
    public string? ExternalDownloadUrl { get; set; }
    public bool HasTrial { get; set; }
    public int? TrialDays { get; set; }
    public decimal AverageRating { get; set; }
    public int ReviewCount { get; set; }
    public int DownloadCount { get; set; }
    public DateTime? PublishedAt { get; set; }
    /// <summary>The bundle (pool) the product is sold in, when it is in one.</summary>
    public CatalogPoolMembershipDto? PoolMembership { get; set; }
    /// <summary>The product comes with the studio's pool subscription; the card shows the pool badge.</summary>
    public bool IsInPool { get; set; }
    /// <summary>The server's text of the pool badge.</summary>
    public string? PoolBadgeText { get; set; }
}

/// <summary>
/// The bundle a catalogue product belongs to.
/// </summary>
public class CatalogPoolMembershipDto
{
    public Guid PoolId { get; set; }
    public string? PoolName { get; set; }
}

/// <summary>
/// A published release of a product, newest first in <see cref="ProductDetails.Releases"/>.
/// </summary>
public class ProductReleaseInfo
{
    public Guid Id { get; set; }
    public string Version { get; set; } = string.Empty;
    public string? Changelog { get; set; }
    public DateTime? PublishedAt { get; set; }
}

/// <summary>
/// Product card (GET /api/catalog/products/{id}).
/// </summary>
public class ProductDetails
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? ShortDescription { get; set; }
    public string? FullDescription { get; set; }
    public string? IconUrl { get; set; }
    public List<string>? Screenshots { get; set; }
    public Guid StudioId { get; set; }
    public string StudioName { get; set; } = string.Empty;
    public string? CategoryName { get; set; }
    public string? LicensingMode { get; set; }
    public bool IsFree { get; set; }
    public decimal? Price { get; set; }
    public CatalogPriceFromDto? ExternalPrice { get; set; }
    public string? ExternalPurchaseUrl { get; set; }
    public string? ExternalDownloadUrl { get; set; }
    public string? ExternalLicenseInstructions { get; set; }
    public bool HasFreeTier { get; set; }
    public bool HasPaidTier { get; set; }
    public bool HasTrial { get; set; }
    public int? TrialDays { get; set; }
    public decimal AverageRating { get; set; }
    public int ReviewCount { get; set; }
    public int DownloadCount { get; set; }
    public string? LatestVersion { get; set; }
    public DateTime? LatestVersionDate { get; set; }
    public string? Changelog { get; set; }
    public string? MinAutoCADVersion { get; set; }
    public string? MaxAutoCADVersion { get; set; }
    public AutoCadCompatibilityDto? Compatibility { get; set; }
    public DateTime? PublishedAt { get; set; }
    public List<ProductReleaseInfo>? Releases { get; set; }
}

/// <summary>
/// The AutoCAD compatibility block of a product card: the studio's claim state, the supported
/// series per .NET framework, and the platforms.
/// </summary>
public class AutoCadCompatibilityDto
{
    public string? State { get; set; }
    public List<AutoCadSeriesRangeDto>? Ranges { get; set; }
    public List<string>? Platforms { get; set; }
}

/// <summary>
/// One supported AutoCAD series band for assemblies built for <see cref="Framework"/>.
/// </summary>
public class AutoCadSeriesRangeDto
{
    public string Framework { get; set; } = string.Empty;
    public string SeriesMin { get; set; } = string.Empty;
    public string SeriesMax { get; set; } = string.Empty;
}

/// <summary>
/// A plan on sale for a product (GET /api/catalog/products/{id}/plans).
/// </summary>
public class ProductPlanDto
{
    public Guid PlanId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string[]? Highlights { get; set; }
    public string? Badge { get; set; }
    public List<string>? Features { get; set; }
    public bool FeaturesOnCardOnly { get; set; }
    public string PlanTier { get; set; } = string.Empty;
    public string BillingModel { get; set; } = string.Empty;
    public string LicenseMode { get; set; } = string.Empty;
    public decimal? MonthlyPrice { get; set; }
    public decimal? YearlyPrice { get; set; }
    public decimal? OneTimePrice { get; set; }
    public decimal? MaintenanceYearlyPrice { get; set; }
    public string? Currency { get; set; }
    public int? MaxSeats { get; set; }
    public int? MaxConcurrentSessions { get; set; }
    public int? TrialDays { get; set; }
    public string? TrialBindingMode { get; set; }
    public bool IsRecommended { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Consistency warnings the server found in the plan's feature set.</summary>
    public List<PlanFeatureWarningDto>? Warnings { get; set; }
}

/// <summary>
/// A plan/feature consistency warning: <see cref="Code"/> names the rule, the plan and feature
/// codes say where it applies, <see cref="Count"/> how many features it concerns.
/// </summary>
public sealed record PlanFeatureWarningDto
{
    public string Code { get; init; } = string.Empty;
    public string? FeatureCode { get; init; }
    public string? LowerPlanCode { get; init; }
    public string? HigherPlanCode { get; init; }
    public int Count { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// A limit of a feature on one plan.
/// </summary>
public class ProductFeatureLimitDto
{
    public Guid PlanId { get; set; }
    public string LimitType { get; set; } = string.Empty;
    public int? Value { get; set; }
}

/// <summary>
/// A feature of a product and the plans that include it.
/// </summary>
public class ProductFeatureDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
    public List<Guid>? LinkedPlanIds { get; set; }
    public List<ProductFeatureLimitDto>? Limits { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Why a product card cannot be shown: the code of the 404 the card route answered
/// (<see cref="ProductCardUnavailable.NotFoundCode"/> or <see cref="ProductCardUnavailable.BlockedCode"/>).
/// </summary>
public readonly record struct UnavailableProductCard(string Code);
