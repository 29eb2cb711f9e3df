namespace Syberio.Commands.User;

/// <summary>
/// Разводка имён страниц по путям кабинета — одна запись, которую можно проверить
/// без окна.
/// </summary>
public static class UserRouteNames
{
    /// <summary>
    /// The prefix is case-sensitive; "Licenses/&lt;guid&gt;" skips this branch and falls through to
    /// the name lookup.
    /// </summary>
    private const string LicenseDetailPrefix = "licenses/";

    /// <summary>
    /// Keys are lower-case and compared ordinally, because Resolve lower-cases the name before
    /// looking it up.
    /// </summary>
    private static readonly Dictionary<string, UserRoute> ByName = new(StringComparer.Ordinal)
    {
        ["login"] = UserRoute.Login,
        ["dashboard"] = UserRoute.Dashboard,
        ["home"] = UserRoute.Dashboard,
        // Каталог — три имени одного окна: сам каталог, «Категории» и
        // «Избранное» как предвыборы его списка.
        ["catalog"] = UserRoute.Catalog,
        ["categories"] = UserRoute.Catalog,
        ["favorites"] = UserRoute.Catalog,
        ["installed"] = UserRoute.Installed,
        ["updates"] = UserRoute.Updates,
        ["purchases"] = UserRoute.Purchases,
        ["team"] = UserRoute.Team,
        ["profile"] = UserRoute.Profile,
        ["licenses"] = UserRoute.Licenses,
        ["licensedetail"] = UserRoute.LicenseDetail,
        ["subscription"] = UserRoute.Subscription,
        // Безопасность открывается страницей профиля.
        ["security"] = UserRoute.Profile,
        ["settings"] = UserRoute.Settings,
        ["support"] = UserRoute.SupportTickets,
        ["supporttickets"] = UserRoute.SupportTickets,
        ["support-tickets"] = UserRoute.SupportTickets,
        ["myreviews"] = UserRoute.MyReviews,
        ["my-reviews"] = UserRoute.MyReviews,
    };

    /// <summary>Все известные имена путей.</summary>
    public static IReadOnlyCollection<string> KnownNames => ByName.Keys;

    /// <summary>
    /// Names are matched without regard to case, and an unknown name, including an empty one, opens
    /// the dashboard rather than failing.
    /// </summary>
    public static ResolvedUserRoute Resolve(string pageName)
    {
        ArgumentNullException.ThrowIfNull(pageName);

        // Only "licenses/" followed by a parsable Guid carries an Id; with a bad Guid the whole
        // string is looked up by name, matches nothing, and opens the dashboard.
        if (pageName.StartsWith(LicenseDetailPrefix, StringComparison.Ordinal)
            && Guid.TryParse(pageName[LicenseDetailPrefix.Length..], out var licenseId))
        {
            // The bare name "licensedetail" reaches the same route with a null LicenseId.
            return new ResolvedUserRoute(UserRoute.LicenseDetail, licenseId);
        }

        // Неведомое имя ведёт на главную.
        return new ResolvedUserRoute(
            ByName.TryGetValue(pageName.ToLowerInvariant(), out var route)
                ? route
                : UserRoute.Dashboard,
            null);
    }
}

/// <summary>
/// Путь страницы и, для страницы лицензии, Id выбранной лицензии.
/// </summary>
public readonly record struct ResolvedUserRoute(UserRoute Route, Guid? LicenseId);
