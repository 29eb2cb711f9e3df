using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.Configuration;

/// <summary>
/// Адреса стендов, которые поставлялись сборками. Их заменяет миграция, но не
/// значения, заданные вручную.
/// </summary>
/// <remarks>
/// Список, а не одно значение: файл, сохранённый прежней сборкой, может
/// хранить любой из этих адресов.
/// </remarks>
public static class ShippedDefaults
{
    /// <summary>
    /// A stored address not in this list is treated as the user's and survives migration.
    /// </summary>
    public static readonly IReadOnlyList<string> ApiBaseUrlStaging =
    [
        "https://staging-gateway.example",
        "https://staging-api.example",
    ];

    public static readonly IReadOnlyList<string> ApiBaseUrlProd =
    [
        "https://api.example",
        "https://api-alt.example",
    ];

    /// <summary>
    /// Стенды, которые миграция переводит вместе со значением сборки.
    /// </summary>
    public static readonly IReadOnlyList<AppEnvironment> Environments =
    [
        AppEnvironment.Staging,
        AppEnvironment.Production,
    ];

    public static bool IsShipped(string? value, IReadOnlyList<string> shipped)
        => !string.IsNullOrWhiteSpace(value)
            && shipped.Any(s => string.Equals(s.TrimEnd('/'), value.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
}
