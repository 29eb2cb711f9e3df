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
}
