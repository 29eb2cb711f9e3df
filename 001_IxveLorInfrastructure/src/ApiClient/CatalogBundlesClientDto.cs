/*
 * Client DTOs for the bundle storefront response, nested four levels: the list of bundles, each
 * bundle's plans, and each plan's products. Property initializers give empty lists, empty strings
 * or fixed labels, so a missing JSON field leaves the default instead of null.
 */
using System.Collections.Generic;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Витрина пакетов (GET /api/catalog/bundles) — клиентские DTO.</summary>
public class CatalogBundlesClientDto
{
    public List<CatalogBundleSummaryClientDto> Items { get; set; } = new();
}

public class CatalogBundleSummaryClientDto
{
    public System.Guid PoolId { get; set; }
    public System.Guid StudioId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string StudioName { get; set; } = string.Empty;
    public List<CatalogBundlePlanClientDto> Plans { get; set; } = new();
}

public class CatalogBundlePlanClientDto
{
    public System.Guid PoolPlanId { get; set; }
    /// <summary>
    /// Both prices are nullable, so a plan can carry a monthly price, a yearly price, both or
    /// neither.
    /// </summary>
    public decimal? MonthlyPrice { get; set; }
    public decimal? YearlyPrice { get; set; }
    /// <summary>
    /// "RUB" and "Unknown" are used only when the JSON leaves these fields out.
    /// </summary>
    public string Currency { get; set; } = "RUB";
    public string PlanTier { get; set; } = "Unknown";
    public List<CatalogBundleProductClientDto> Products { get; set; } = new();
}

public class CatalogBundleProductClientDto
{
    public System.Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
}
