using IxveLor.Infrastructure.ApiClient;
using Xunit;

namespace IxveLor.Tests.ApiClient;

[Collection("Connectivity")]
public class CatalogApiClientTests
{
    [Fact]
    public async Task RefusedCard_IsRemembered_UntilTheCardIsServedAgain()
    {
        var id = Guid.NewGuid();
        using var server = new LoopbackApi()
            .On($"GET /api/catalog/products/{id}", (_, _) => (404, "{\"status\":404,\"code\":\"PRODUCT_BLOCKED\",\"detail\":\"blocked\"}"));
        var catalog = new CatalogApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));
        Assert.Null(catalog.PeekUnavailableCard(id));

        var refused = await catalog.GetProductByIdAsync(id);
        Assert.False(refused.IsSuccess);
        Assert.Equal(ProductCardUnavailable.BlockedCode, catalog.PeekUnavailableCard(id)?.Code);

        server.On($"GET /api/catalog/products/{id}", (_, _) => (200, $"{{\"id\":\"{id}\",\"name\":\"Стены\"}}"));
        var served = await catalog.GetProductByIdAsync(id);
        Assert.Equal("Стены", served.Data!.Name);
        Assert.Null(catalog.PeekUnavailableCard(id));
    }

    [Fact]
    public async Task UnknownProductKey_ResolvesToNull()
    {
        var productId = Guid.NewGuid();
        using var server = new LoopbackApi().On("POST /api/user/licenses/validate-by-key", (_, body) => body.Contains("\"walls\"")
            ? (200, $"{{\"productId\":\"{productId}\"}}")
            : (404, "{\"status\":404,\"code\":\"PRODUCT_NOT_FOUND\"}"));
        var catalog = new CatalogApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));

        Assert.Equal(productId, await catalog.ResolveProductIdByKeyAsync("walls"));
        Assert.Null(await catalog.ResolveProductIdByKeyAsync("nope"));
    }

    [Fact]
    public async Task Categories_come_from_their_route_and_the_compat_filter_reaches_the_product_query()
    {
        var category = Guid.NewGuid();
        string? query = null;
        using var server = new LoopbackApi()
            .On("GET /api/catalog/categories", (_, _) => (200, $"[{{\"id\":\"{category}\",\"name\":\"Архитектура\"}}]"))
            .On("GET /api/catalog/products", (request, _) => { query = request.Url!.Query; return (200, "{\"items\":[],\"page\":1,\"totalPages\":0}"); });
        var catalog = new CatalogApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));

        var categories = await catalog.GetCategoriesAsync();
        Assert.Equal((category, "Архитектура"), (categories.Data!.Single().Id, categories.Data!.Single().Name));

        await catalog.GetProductsAsync(new ProductFilter { CompatAutoCADVersions = new[] { "2024", "2025" } });
        Assert.Contains("autocadVersions=2024%2C2025", query);
    }
}
