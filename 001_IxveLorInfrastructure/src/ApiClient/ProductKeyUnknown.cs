using System;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Распознавание ответа сервера о ключе, которого нет в реестре.
/// </summary>
public static class ProductKeyUnknown
{
    /// <summary>Код ошибки сервера: ключ разрешения не зарегистрирован.</summary>
    public const string Code = "PRODUCT_NOT_FOUND";

    private const string Route = "/api/user/licenses/validate-by-key";

    /// <summary>Признак штатного ответа о ключе, которого нет в реестре.</summary>
    public static bool IsExpectedOutcome(int statusCode, string? path, string? errorCode)
    {
        if (statusCode != 404)
        {
            return false;
        }

        if (!string.Equals(errorCode, Code, StringComparison.Ordinal))
        {
            return false;
        }

        return IsValidateByKeyRoute(path);
    }

    /// <summary>
    /// Проверяет, что путь указывает на <c>validate-by-key</c>: <c>/api/user/licenses/validate-by-key</c>.
    /// Иные пути лицензирования остаются аварийными.
    /// </summary>
    public static bool IsValidateByKeyRoute(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // A query string or a trailing extra segment makes the route not match, so such 404s stay
        // errors.
        string[] segments = path.Trim('/').Split('/');

        return segments.Length == 4
            && string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[1], "user", StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[2], "licenses", StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[3], "validate-by-key", StringComparison.OrdinalIgnoreCase);
    }
}
