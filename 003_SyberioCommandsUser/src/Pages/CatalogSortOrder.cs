namespace Syberio.Commands.User.Pages;

/// <summary>
/// Связь меню сортировки каталога с контрактом sortBy/descending API каталога.
/// Индексы меню: 0=Popular, 1=Rating, 2=Created, 3=Price↑, 4=Price↓.
/// </summary>
public static class CatalogSortOrder
{
    public const int DefaultIndex = 0;
    public const string DefaultSortBy = "popular";
    public const bool DefaultDescending = true;

    /// <summary>Индекс меню → контракт API. Неизвестный индекс — фолбэк на popular desc.</summary>
    public static (string SortBy, bool Descending) FromIndex(int index) => index switch
    {
        0 => (DefaultSortBy, true),
        1 => ("rating", true),
        2 => ("created", true),
        3 => ("price", false),
        4 => ("price", true),
        _ => (DefaultSortBy, true)
    };

    /// <summary>Контракт API → индекс меню (для восстановления выбора). Неизвестный — 0.</summary>
    public static int ToIndex(string? sortBy, bool descending)
    {
        if (string.IsNullOrWhiteSpace(sortBy)) return DefaultIndex;
        // Matching is ordinal and case-sensitive, so "Price" falls to the default index; the
        // descending flag is only used for price.
        return sortBy switch
        {
            "popular" => 0,
            "rating" => 1,
            "created" => 2,
            "price" => descending ? 4 : 3,
            _ => DefaultIndex
        };
    }
}
