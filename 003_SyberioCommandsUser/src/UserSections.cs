namespace Syberio.Commands.User;

/// <summary>
/// Разделы личного кабинета: плоские вкладки заменены разделами с полоской вкладок.
///
/// Таблица — <b>единственный источник</b> состава разделов и их вкладок: верхняя лента и
/// полоска раздела знают одни и те же разделы. Страницы вне разделов перечислены в
/// <see cref="OutsideSections"/>, а страницы, изображаемые вкладкой другой страницы, —
/// через <see cref="TabFor"/>.
/// </summary>
public static class UserSections
{
    /// <summary>
    /// Разделы и их вкладки. Порядок вкладок — это и порядок кнопок, а первая вкладка —
    /// вход в раздел.
    /// </summary>
    private static readonly (UserSection Section, UserRoute[] Tabs)[] Table =
    [
        (UserSection.Home, new[] { UserRoute.Dashboard }),
        (UserSection.Library, new[] { UserRoute.Installed }),
        (
            UserSection.Catalog,
            new[] { UserRoute.Catalog, UserRoute.MyReviews }
        ),
        (UserSection.Billing, new[] { UserRoute.Subscription }),
        (UserSection.Devices, new[] { UserRoute.Devices }),
        (UserSection.Team, new[] { UserRoute.Team }),
        (UserSection.Support, new[] { UserRoute.SupportTickets }),
    ];

    /// <summary>
    /// Страницы вне разделов: вход, регистрация, восстановление пароля, карточка продукта,
    /// профиль и настройки.
    /// </summary>
    public static IReadOnlyCollection<UserRoute> OutsideSections { get; } =
        [UserRoute.Login, UserRoute.Register, UserRoute.ForgotPassword, UserRoute.ProductDetail, UserRoute.Profile, UserRoute.Settings];

    /// <summary>
    /// Вкладки раздела — то, что рисует его полоска. Порядок в таблице — это и порядок
    /// кнопок, а первая вкладка — то, куда приводит вход в раздел
    /// (<see cref="EntryRoute"/>).
    /// </summary>
    public static IReadOnlyList<UserRoute> TabsOf(UserSection section)
    {
        // Linear search is fine because the table has only a few sections; the first matching row
        // wins.
        foreach (var (candidate, tabs) in Table)
        {
            if (candidate == section)
            {
                // The returned array is the table's own instance, so callers must not cast it back
                // and change it.
                return tabs;
            }
        }

        // Незнакомый раздел наружу не выходит: тихо отдать пустоту было бы ложью.
        throw new ArgumentOutOfRangeException(
            nameof(section), section, "Раздела нет в таблице UserSections.");
    }

    /// <summary>
    /// Куда ведёт вход в раздел — его первая вкладка.
    /// </summary>
    public static UserRoute EntryRoute(UserSection section)
    {
        // Every row in the table must keep at least one tab, otherwise this indexing throws.
        return TabsOf(section)[0];
    }

    /// <summary>
    /// Страницы, что входят в раздел, но не в его полоску, — и вкладка, которая их
    /// изображает.
    /// </summary>
    private static readonly Dictionary<UserRoute, UserRoute> DetailTab = new()
    {
        [UserRoute.Updates] = UserRoute.Installed,
        [UserRoute.Licenses] = UserRoute.Installed,
        [UserRoute.LicenseDetail] = UserRoute.Installed,
        [UserRoute.MyRequests] = UserRoute.Team,
        [UserRoute.AssignmentRequests] = UserRoute.Team,
        [UserRoute.Purchases] = UserRoute.Subscription,
    };

    /// <summary>
    /// Вкладка, что изображает страницу: для страниц из <see cref="DetailTab"/> — их
    /// вкладка, для вкладок таблицы — сама страница, иначе null.
    /// </summary>
    public static UserRoute? TabFor(UserRoute route)
    {
        // Detail pages are checked before the table, so a route present in both maps to its
        // representative tab.
        if (DetailTab.TryGetValue(route, out var representative))
        {
            return representative;
        }

        // A route that is neither a detail page nor a tab, such as Login or Profile, ends up as
        // null, which puts it outside every section.
        foreach (var (_, tabs) in Table)
        {
            if (Array.IndexOf(tabs, route) >= 0)
            {
                return route;
            }
        }

        return null;
    }

    /// <summary>
    /// В какой раздел входит страница (null — вне разделов). Идет через изображающую
    /// вкладку, чтобы страницы «Обновления» и «Запросы» встречали свой раздел.
    /// </summary>
    public static UserSection? SectionOf(UserRoute route)
    {
        // With no representative tab there is no section; this is how pages outside sections get
        // null.
        if (TabFor(route) is not { } representative)
        {
            return null;
        }

        foreach (var (section, tabs) in Table)
        {
            // The detail map must point only at tabs that appear in the table, or the page would
            // get a tab here but no section.
            if (Array.IndexOf(tabs, representative) >= 0)
            {
                return section;
            }
        }

        return null;
    }

    /// <summary>
    /// Все разделы в порядке таблицы.
    /// </summary>
    public static IReadOnlyList<UserSection> All { get; } = Table
        .Select(t => t.Section)
        .ToArray();
}
