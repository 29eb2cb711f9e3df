using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for the storefront: product list, product card, plans, bundles, and product keys.
    /// </summary>
    public class CatalogApiClient
    {
        private readonly IxveLorApiClient _apiClient;
        private readonly ILogger _logger;

        // Cards whose route last answered an expected 404 (not found / blocked), by product id.
        private readonly ConcurrentDictionary<Guid, UnavailableProductCard> _unavailableCards = new();

        public CatalogApiClient(IxveLorApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LoggerFactory.Default.CreateLogger<CatalogApiClient>();
        }

        /// <summary>
        /// GET /api/catalog/products — one page of the storefront list.
        /// </summary>
        public virtual async Task<ApiResponse<PagedResult<ProductListItem>>> GetProductsAsync(
            ProductFilter? filter, CancellationToken ct = default)
        {
            filter ??= new ProductFilter();
            // Values go into the query string without escaping, except the free-text search.
            var query = $"/api/catalog/products?page={filter.Page}&pageSize={filter.PageSize}";
            if (!string.IsNullOrWhiteSpace(filter.Search))
                query += $"&search={Uri.EscapeDataString(filter.Search)}";
            if (filter.CategoryId.HasValue)
                query += $"&categoryId={filter.CategoryId.Value}";
            if (filter.StudioId.HasValue)
                query += $"&studioId={filter.StudioId.Value}";
            if (!string.IsNullOrEmpty(filter.LicensingMode))
                query += $"&licensingMode={filter.LicensingMode}";
            if (filter.IsFreeOnly == true)
                query += "&isFree=true";
            if (filter.CompatAutoCADVersions is { Count: > 0 } versions)
                query += $"&autocadVersions={Uri.EscapeDataString(string.Join(",", versions))}";
            if (!string.IsNullOrEmpty(filter.SortBy))
                query += $"&sortBy={filter.SortBy}&sortDescending={(filter.SortDescending ? "true" : "false")}";

            return await _apiClient.GetAsync<PagedResult<ProductListItem>>(query, ct);
        }

        /// <summary>
        /// GET /api/catalog/categories — the storefront categories for the catalogue filter.
        /// </summary>
        public virtual async Task<ApiResponse<List<CategoryDto>>> GetCategoriesAsync(CancellationToken ct = default)
        {
            return await _apiClient.GetAsync<List<CategoryDto>>("/api/catalog/categories", ct);
        }

        /// <summary>
        /// GET /api/catalog/products/{id} — the product card. A 404 NOT_FOUND / PRODUCT_BLOCKED is
        /// remembered for <see cref="PeekUnavailableCard"/>; any success forgets it.
        /// </summary>
        public virtual async Task<ApiResponse<ProductDetails>> GetProductByIdAsync(Guid productId, CancellationToken ct = default)
        {
            var response = await _apiClient.GetAsync<ProductDetails>($"/api/catalog/products/{productId}", ct);
            if (response.IsSuccess)
            {
                _unavailableCards.TryRemove(productId, out _);
            }
            else if (response.StatusCode == 404
                && (response.ErrorCode == ProductCardUnavailable.NotFoundCode
                    || response.ErrorCode == ProductCardUnavailable.BlockedCode))
            {
                _unavailableCards[productId] = new UnavailableProductCard(response.ErrorCode);
            }

            return response;
        }

        /// <summary>
        /// The reason the product's card was last refused, without a request; null when the card
        /// was not refused (or never read).
        /// </summary>
        public UnavailableProductCard? PeekUnavailableCard(Guid productId)
            => _unavailableCards.TryGetValue(productId, out var card) ? card : null;

        /// <summary>
        /// GET /api/catalog/products/{id}/plans — the plans on sale for a product.
        /// </summary>
        public virtual async Task<ApiResponse<List<ProductPlanDto>>> GetProductPlansAsync(
            Guid productId, CancellationToken ct = default)
        {
            return await _apiClient.GetAsync<List<ProductPlanDto>>($"/api/catalog/products/{productId}/plans", ct);
        }

        /// <summary>
        /// GET /api/catalog/bundles — the bundles (pools) on sale.
        /// </summary>
        public virtual async Task<ApiResponse<CatalogBundlesClientDto>> GetBundlesAsync(CancellationToken ct = default)
        {
            return await _apiClient.GetAsync<CatalogBundlesClientDto>("/api/catalog/bundles", ct);
        }

        /// <summary>
        /// POST /api/user/licenses/validate-by-key — the product a product key names; null when the
        /// key is unknown or unpublished (404 PRODUCT_NOT_FOUND) or the call failed.
        /// </summary>
        public virtual async Task<Guid?> ResolveProductIdByKeyAsync(string productKey, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(productKey))
                return null;

            var response = await _apiClient.PostAsync<ProductKeyResolution>(
                "/api/user/licenses/validate-by-key",
                new ProductKeyRequest { ProductKey = productKey },
                ct);
            if (!response.IsSuccess || response.Data is null || response.Data.ProductId == Guid.Empty)
            {
                _logger.Debug($"Product key not resolved: status={response.StatusCode} code={response.ErrorCode ?? "none"}");
                return null;
            }

            return response.Data.ProductId;
        }

        private sealed class ProductKeyRequest
        {
            [JsonPropertyName("productKey")]
            public string ProductKey { get; set; } = string.Empty;
        }

        private sealed class ProductKeyResolution
        {
            [JsonPropertyName("productId")]
            public Guid ProductId { get; set; }
        }
    }
}
