/*
 * Drives CatalogViewModel against FakeCatalog, which records each filter passed to
 * GetProductsAsync and returns a set answer instead of calling a server. The tests check how the
 * view model's filters become the request, how paging comes from the answer, how a failure differs
 * from an empty page, and that favourites mode reads a LoopbackApi favourites endpoint instead of
 * the catalogue.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Tests.ApiClient;
using Syberio.Commands.User.Pages;
using Xunit;

namespace IxveLor.Tests.UserPanel;

[Collection("Connectivity")]
public class CatalogViewModelTests
{
    /// <summary>Каталог, который записывает фильтры запросов и отвечает заданной страницей.</summary>
    private sealed class FakeCatalog : CatalogApiClient
    {
        /// <summary>
        /// The base client only needs a configuration. GetProductsAsync is the override the view
        /// model is tested through.
        /// </summary>
        public FakeCatalog() : base(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = "http://localhost", TimeoutSeconds = 1 })) { }

        public List<ProductFilter> Requests { get; } = new();
        public ApiResponse<PagedResult<ProductListItem>> Answer { get; set; } = Page(1, 1);

        public override Task<ApiResponse<PagedResult<ProductListItem>>> GetProductsAsync(ProductFilter? filter, CancellationToken ct = default)
        {
            Requests.Add(filter!);
            return Task.FromResult(Answer);
        }
    }

    /// <summary>
    /// Builds a successful 200 page with one item per name, each with a fresh id. With no names,
    /// the item list is empty.
    /// </summary>
    private static ApiResponse<PagedResult<ProductListItem>> Page(int page, int totalPages, params string[] names) => new()
    {
        IsSuccess = true,
        StatusCode = 200,
        Data = new PagedResult<ProductListItem>
        {
            Page = page,
            TotalPages = totalPages,
            Items = names.Select(n => new ProductListItem { Id = Guid.NewGuid(), Name = n }).ToList(),
        },
    };

    [Fact]
    public async Task Search_category_filters_and_page_go_into_the_request_and_the_answer_sets_the_paging()
    {
        var catalog = new FakeCatalog { Answer = Page(2, 3, "Стены") };
        var category = Guid.NewGuid();
        var studio = Guid.NewGuid();
        // The search has surrounding spaces, and the request is expected to carry it trimmed to
        // "стены".
        var vm = new CatalogViewModel(catalog)
        {
            SearchQuery = "  стены ",
            SelectedCategoryId = category,
            LicensingModeFilter = "IxveLor",
            StudioIdFilter = studio,
            SortBy = "rating",
            SortDescending = false,
            CurrentPage = 2,
        };
        vm.SetCompatAutoCADVersions(new[] { "2024", "2025" });

        await vm.LoadProductsAsync();

        var sent = catalog.Requests.Single();
        Assert.Equal(("стены", category, "IxveLor", studio, "rating", false, 2),
            (sent.Search, sent.CategoryId, sent.LicensingMode, sent.StudioId, sent.SortBy, sent.SortDescending, sent.Page));
        Assert.Equal(new[] { "2024", "2025" }, sent.CompatAutoCADVersions);
        // Page 2 of 3 is taken from the answer.
        Assert.Equal((2, 3, "Стены"), (vm.CurrentPage, vm.TotalPages, vm.Products.Single().Name));

        // Пустой поиск и снятый фильтр совместимости в запрос не уходят.
        vm.SearchQuery = "   ";
        vm.SetCompatAutoCADVersions(Array.Empty<string>());
        await vm.LoadProductsAsync();
        Assert.Null(catalog.Requests[1].Search);
        Assert.Null(catalog.Requests[1].CompatAutoCADVersions);
    }

    [Fact]
    public async Task A_failed_call_clears_the_list_and_shows_its_error_while_an_empty_answer_is_no_error()
    {
        var catalog = new FakeCatalog { Answer = Page(1, 1, "Стены") };
        var vm = new CatalogViewModel(catalog);
        await vm.LoadProductsAsync();

        // A 503 with an error message: the earlier products are cleared and the answer's message
        // is shown.
        catalog.Answer = new ApiResponse<PagedResult<ProductListItem>> { StatusCode = 503, ErrorCode = "UNAVAILABLE", ErrorMessage = "Сервис недоступен" };
        await vm.LoadProductsAsync();
        Assert.Empty(vm.Products);
        Assert.True(vm.HasError);
        Assert.Equal("Сервис недоступен", vm.ErrorMessage);

        // Zero pages and no items is a valid empty result, so there is no error and no message.
        catalog.Answer = Page(1, 0);
        await vm.LoadProductsAsync();
        Assert.Empty(vm.Products);
        Assert.False(vm.HasError);
        Assert.Null(vm.ErrorMessage);
    }

    [Fact]
    public async Task Favorites_only_shows_the_users_favourites_as_one_page_without_asking_the_catalogue()
    {
        var favourite = Guid.NewGuid();
        using var server = new LoopbackApi().On("GET /api/user/favorites", (_, _) =>
            (200, $"[{{\"productId\":\"{favourite}\",\"name\":\"Стены\",\"studioName\":\"Студия\",\"isFree\":true}}]"));
        var favorites = new FavoritesApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));
        var catalog = new FakeCatalog();
        // Starting on page 3 shows that favourites mode resets paging to a single page 1 of 1.
        var vm = new CatalogViewModel(catalog, favorites) { CurrentPage = 3 };

        vm.SetFavoritesOnly(true);
        await vm.LoadProductsAsync();

        // No catalogue request was made, and the product fields come from the favourites JSON.
        Assert.Empty(catalog.Requests);
        var product = vm.Products.Single();
        Assert.Equal((favourite, "Стены", "Студия", true), (product.Id, product.Name, product.StudioName, product.IsFree));
        Assert.Equal((1, 1), (vm.CurrentPage, vm.TotalPages));

        vm.SetFavoritesOnly(false);
        await vm.LoadProductsAsync();
        // Turning favourites off goes back to the catalogue, which now gets its first request.
        Assert.Single(catalog.Requests);
    }
}
