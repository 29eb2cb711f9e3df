/*
 * Keeps the catalog page's data between loads. The page sets the filter properties and calls
 * LoadProductsAsync, which queries either the catalog client or, in favorites mode, the favorites
 * client. It then replaces Products, the paging values and the error fields with the result. A
 * failed response does not throw: it empties the list and sets HasError and ErrorMessage.
 * Categories load separately and keep their previous value when the request fails.
 */
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Данные страницы каталога (<see cref="UserCatalogPage"/>): страница товаров по текущим фильтрам,
/// категории и признак ошибки последней загрузки. Фильтры выставляет страница, затем зовёт
/// <see cref="LoadProductsAsync"/>.
/// </summary>
public sealed class CatalogViewModel
{
    private readonly CatalogApiClient _catalogClient;
    /// <summary>
    /// Stays null when no client was passed and the container has none. Favorites mode then reports
    /// an error without a message.
    /// </summary>
    private readonly FavoritesApiClient? _favoritesClient;
    private bool _favoritesOnly;

    /// <param name="favoritesClient">Клиент избранного; по умолчанию из контейнера.</param>
    public CatalogViewModel(CatalogApiClient catalogClient, FavoritesApiClient? favoritesClient = null)
    {
        _catalogClient = catalogClient ?? throw new ArgumentNullException(nameof(catalogClient));
        // An explicitly passed client takes precedence over one resolved through AppBootstrapper.
        _favoritesClient = favoritesClient ?? AppBootstrapper.TryGetService<FavoritesApiClient>();
    }

    public IReadOnlyList<ProductListItem> Products { get; private set; } = Array.Empty<ProductListItem>();
    public IReadOnlyList<CategoryDto> Categories { get; private set; } = Array.Empty<CategoryDto>();

    /// <summary>Страница, которую запросит следующая загрузка (с 1); после загрузки — страница ответа.</summary>
    public int CurrentPage { get; set; } = 1;
    public int TotalPages { get; private set; } = 1;

    public string? SearchQuery { get; set; }
    /// <summary>
    /// Until the page changes them, requests ask for popular items in descending order.
    /// </summary>
    public string? SortBy { get; set; } = "popular";
    public bool SortDescending { get; set; } = true;
    public Guid? SelectedCategoryId { get; set; }
    public string? LicensingModeFilter { get; set; }
    public Guid? StudioIdFilter { get; set; }
    /// <summary>Имя студии для плашки фильтра; в запрос не уходит.</summary>
    public string? StudioNameFilter { get; set; }
    public IReadOnlyList<string>? CompatAutoCADVersions { get; private set; }

    public bool HasError { get; private set; }
    public string? ErrorMessage { get; private set; }

    /// <summary>Годы AutoCAD для фильтра совместимости; null или пусто снимает фильтр.</summary>
    public void SetCompatAutoCADVersions(IReadOnlyList<string>? versions)
        => CompatAutoCADVersions = versions is { Count: > 0 } ? versions.ToList() : null;

    /// <summary>Показывать только избранное пользователя (одной страницей, без фильтров каталога).</summary>
    public void SetFavoritesOnly(bool favoritesOnly) => _favoritesOnly = favoritesOnly;

    public async Task LoadCategoriesAsync()
    {
        // A failed response or null data leaves the previous Categories in place, with no error
        // state set.
        var response = await _catalogClient.GetCategoriesAsync();
        if (response.IsSuccess && response.Data != null)
            Categories = response.Data;
    }

    /// <summary>
    /// Загружает страницу товаров. Неудача очищает список и выставляет <see cref="HasError"/>
    /// с текстом сервера.
    /// </summary>
    public async Task LoadProductsAsync()
    {
        // Error state is cleared first, so a successful load after a failure no longer reports the
        // earlier error.
        HasError = false;
        ErrorMessage = null;

        if (_favoritesOnly)
        {
            // Favorites mode ignores every catalog filter, sort and page setting.
            await LoadFavoritesAsync();
            return;
        }

        // Whitespace-only search text is sent as no search, and other text is trimmed. CurrentPage
        // is sent as it is, so the page must set it before calling.
        var response = await _catalogClient.GetProductsAsync(new ProductFilter
        {
            Search = string.IsNullOrWhiteSpace(SearchQuery) ? null : SearchQuery.Trim(),
            CategoryId = SelectedCategoryId,
            StudioId = StudioIdFilter,
            LicensingMode = LicensingModeFilter,
            CompatAutoCADVersions = CompatAutoCADVersions,
            SortBy = SortBy,
            SortDescending = SortDescending,
            Page = CurrentPage,
        });
        if (!response.IsSuccess || response.Data == null)
        {
            // Falls back to the error code when the server gave no message; both can be null.
            Fail(response.ErrorMessage ?? response.ErrorCode);
            return;
        }

        // A null item list in a successful response becomes an empty list rather than an error.
        Products = response.Data.Items ?? new List<ProductListItem>();
        // A response page of 0 or less keeps the requested page. For example, requesting page 3
        // and receiving Page 0 leaves CurrentPage at 3. TotalPages is copied as received.
        if (response.Data.Page > 0)
            CurrentPage = response.Data.Page;
        TotalPages = response.Data.TotalPages;
    }

    private async Task LoadFavoritesAsync()
    {
        if (_favoritesClient == null)
        {
            // A missing favorites client is reported as an error with no text.
            Fail(null);
            return;
        }

        var result = await _favoritesClient.GetFavoritesAsync();
        if (!result.IsSuccess)
        {
            Fail(result.ErrorMessage ?? result.ErrorCode);
            return;
        }

        // Each favorite is copied field by field into a ProductListItem, so favorites display with
        // the same item type as catalog results. Fields not listed keep their defaults.
        Products = (result.Data ?? new List<FavoriteProductDto>()).Select(f => new ProductListItem
        {
            Id = f.ProductId,
            Name = f.Name,
            Slug = f.Slug,
            ShortDescription = f.ShortDescription,
            IconUrl = f.IconUrl,
            StudioName = f.StudioName,
            CategoryName = f.CategoryName,
            IsFree = f.IsFree,
            Price = f.Price,
            AverageRating = f.AverageRating,
            ReviewCount = f.ReviewCount,
            DownloadCount = f.DownloadCount,
        }).ToList();
        // Favorites arrive as one list, so paging is reset to page 1 of 1.
        CurrentPage = 1;
        TotalPages = 1;
    }

    private void Fail(string? message)
    {
        // Categories and CurrentPage are left untouched; only the product list and the page count
        // are reset.
        Products = Array.Empty<ProductListItem>();
        TotalPages = 1;
        HasError = true;
        ErrorMessage = message;
    }
}
