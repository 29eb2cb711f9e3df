using System;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Распознавание ожидаемого отсутствия карточки товара витрины.
/// </summary>
public static class ProductCardUnavailable
{
    /// <summary>Карточка товара отсутствует или недоступна по статусу продукта.</summary>
    public const string NotFoundCode = "NOT_FOUND";

    /// <summary>Территориальное ограничение запрещает просмотр карточки товара.</summary>
    public const string BlockedCode = "PRODUCT_BLOCKED";

    private const string GetMethod = "GET";

    /// <summary>
    /// Признак штатного ответа витрины для фонового чтения карточки товара.
    /// </summary>
    public static bool IsExpectedReadOutcome(int statusCode, string? method, string? path, string? errorCode)
    {
        if (statusCode != 404)
        {
            return false;
        }

        // A 404 on a non-GET request to the same route is not an expected outcome.
        if (!string.Equals(method, GetMethod, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Codes are compared case-sensitively, unlike the method and path segments.
        if (!string.Equals(errorCode, NotFoundCode, StringComparison.Ordinal)
            && !string.Equals(errorCode, BlockedCode, StringComparison.Ordinal))
        {
            return false;
        }

        return IsCardRoute(path);
    }

    /// <summary>
    /// Проверяет, что путь указывает на карточку товара каталога:
    /// <c>/api/catalog/products/{id}</c>. Иные пути витрины остаются аварийными.
    /// </summary>
    public static bool IsCardRoute(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Trimming slashes tolerates leading and trailing "/", but a query string stays in the
        // last segment and makes Guid.TryParse fail.
        string[] segments = path.Trim('/').Split('/');

        return segments.Length == 4
            && string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[1], "catalog", StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[2], "products", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(segments[3], out _);
    }
}
