/*
 * Builds the display text for admin work-queue cards and rows. LoadAsync maps a queue key to one
 * admin API list call, pages through it with PagedAsync and turns each item into a title and
 * detail pair keyed by the item's id. The paid-unfulfilled queue instead uses one unpaged call
 * whose raw orders are kept alongside the map. Join merges two optional text parts with a middle
 * dot. AdminQueueCardView and AdminQueueRowView flatten a queue summary or queue item into
 * bindable properties, and row titles come from that map.
 */
using System.Globalization;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Подписи имён ссылок → карта<c>ItemId</c>→текст для рабочих очередей. Endpoint'ы лобби
/// возвращают только id (жёсткий контракт), так что имена дочитываются их соб.
/// полным списком — админ-пулы малы, список отдаётся одной страницей<c>PageSize=100</c> <c>MaxPages=5</c>
/// (кап 500). Отказ первой страницы даёт <c>null</c>:
/// вызывающий показывает прежние id, не теряя очередь.
/// </summary>
public static class AdminQueueRowSource
{
    /// <summary>
    /// Together with MaxPages this caps a map at 100 × 5 = 500 entries; items beyond the fifth page
    /// get no label.
    /// </summary>
    private const int PageSize = 100;
    private const int MaxPages = 5;

    /// <summary>Карта<c>ItemId</c>→подпись для очереди по ключу лобби; неизвестные ключи и отказы — <c>null</c>.</summary>
    public static async Task<IReadOnlyDictionary<Guid, AdminQueueRowText>?> LoadAsync(
        AdminApiClient api, string key, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(api);

        // A null key becomes empty and falls to the default branch, which returns null.
        // Lower-casing makes matching case-insensitive, so "KYC" selects the same branch as "kyc".
        switch ((key ?? string.Empty).ToLowerInvariant())
        {
            case "releases":
                // Releases pending review. The title falls back to the release id as text when
                // both product name and version are blank.
                return await PagedAsync(
                    page => api.GetReleasesAsync(new AdminReleaseFilter
                    {
                        Status = "PendingReview",
                        Page = page,
                        PageSize = PageSize,
                    }, ct),
                    r => r.Id,
                    r => new AdminQueueRowText(Join(r.ProductName, r.Version) ?? r.Id.ToString(), r.StudioName)).ConfigureAwait(false);

            // Studios whose KYC is pending. The studio name is the title and the slug is the
            // detail line.
            case "kyc":
                return await PagedAsync(
                    page => api.GetStudiosAsync(new AdminStudioFilter
                    {
                        KycStatus = "Pending",
                        Page = page,
                        PageSize = PageSize,
                    }, ct),
                    s => s.Id,
                    s => new AdminQueueRowText(s.Name, s.Slug)).ConfigureAwait(false);

            // The title is the product name. The detail line joins the violation type and the
            // review title.
            case "reviewreports":
                return await PagedAsync(
                    page => api.GetReviewReportsAsync("Pending", null, page, PageSize, ct),
                    r => r.Id,
                    r => new AdminQueueRowText(r.ProductName, Join(r.ViolationType, r.ReviewTitle))).ConfigureAwait(false);

            // No status is set on this filter, so every page of tickets is requested, up to the
            // 500 cap. The author name falls back to the author email.
            case "supporttickets":
                return await PagedAsync(
                    page => api.GetSupportTicketsAsync(new AdminTicketFilter
                    {
                        Page = page,
                        PageSize = PageSize,
                    }, ct),
                    t => t.Id,
                    t => new AdminQueueRowText(
                        Join(t.TicketNumber, t.Subject) ?? t.Id.ToString(),
                        t.CreatedByUserName ?? t.CreatedByUserEmail)).ConfigureAwait(false);

            // Both leading filter arguments are null, so incidents are listed without those
            // filters.
            case "incidents":
                return await PagedAsync(
                    page => api.GetIncidentsAsync(null, null, page, PageSize, ct),
                    i => i.Id,
                    i => new AdminQueueRowText(i.Summary, Join(i.ProductName, i.Version))).ConfigureAwait(false);

            case "paidunfulfilled":
                // The null-conditional passes a failed paid-orders call through as null instead of
                // throwing.
                return (await LoadPaidQueueRowsAsync(api, ct).ConfigureAwait(false))?.Texts;

            default:
                return null;
        }
    }

    /// <summary>
    /// Построчные данные «Оплачено»: карта подписей для карточки и
    /// полный список заказов — экран поиска среди них идёт без повторных запросов к API.
    /// <c>null</c> — endpoint не отдал список.
    /// </summary>
    public static async Task<AdminPaidQueueRows?> LoadPaidQueueRowsAsync(AdminApiClient api, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(api);

        var result = await api.GetPaidUnfulfilledOrdersAsync(ct).ConfigureAwait(false);
        // A failed call or null data gives null. A successful empty list gives an empty map and an
        // empty order list.
        if (!result.IsSuccess || result.Data == null)
        {
            return null;
        }

        var map = new Dictionary<Guid, AdminQueueRowText>();
        foreach (var order in result.Data)
        {
            // Indexer assignment means a repeated OrderId keeps the last order's text. The title
            // falls back from account name to email to the id.
            map[order.OrderId] = new AdminQueueRowText(
                order.AccountName ?? order.Email ?? order.OrderId.ToString(),
                Join(order.ProductOrPool, order.AmountFormatted));
        }

        return new AdminPaidQueueRows(map, result.Data);
    }

    // Карта накапливается по страницам: отказ следующей страницы не сносит уже собранные подписи.
    private static async Task<IReadOnlyDictionary<Guid, AdminQueueRowText>?> PagedAsync<T>(
        Func<int, Task<AdminResult<PagedResult<T>>>> page,
        Func<T, Guid> id,
        Func<T, AdminQueueRowText> text)
    {
        var map = new Dictionary<Guid, AdminQueueRowText>();
        // Pages are 1-based. If the API still reports a next page after page 5, the loop ends
        // anyway and the partial map is returned.
        for (var p = 1; p <= MaxPages; p++)
        {
            var result = await page(p).ConfigureAwait(false);
            if (!result.IsSuccess || result.Data == null)
            {
                // Первая страница недоступна — словаря нет; дальше — отдаём собранное.
                return p == 1 ? null : map;
            }

            foreach (var item in result.Data.Items)
            {
                // Ids seen on an earlier page are overwritten, so the later page's text wins.
                map[id(item)] = text(item);
            }

            // Stopping here avoids requesting empty pages once the list is exhausted.
            if (!result.Data.HasNextPage)
            {
                break;
            }
        }

        return map;
    }

    // Имя и детализация разделяются точкой-интерпункт; пустые части не попадают в строку.
    private static string? Join(string? a, string? b)
    {
        // Whitespace-only parts count as missing. Join(" App ", "1.2") gives "App · 1.2", Join("
        // ", "1.2") gives "1.2", and two blank parts give null.
        var first = string.IsNullOrWhiteSpace(a) ? null : a.Trim();
        var second = string.IsNullOrWhiteSpace(b) ? null : b.Trim();

        if (first != null && second != null)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} · {1}", first, second);
        }

        return first ?? second;
    }
}

/// <summary>
/// Сведённая карточка рабочей очереди: цифра крупно, остальное — третичный текст.
/// </summary>
public sealed class AdminQueueCardView
{
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// Derived from Key, so Key "kyc" yields "Admin_Queues_Card_kyc".
    /// </summary>
    public string AutomationId => "Admin_Queues_Card_" + Key;

    public string Title { get; init; } = string.Empty;

    public int Count { get; init; }

    public string AgeLine { get; init; } = string.Empty;

    public string DeadlineLine { get; init; } = string.Empty;

    public string AnswerDeadlineLine { get; init; } = string.Empty;

    public string OverdueLine { get; init; } = string.Empty;

    public bool HasOverdue { get; init; }

    public bool IsAlarm { get; init; }

    /// <summary>Можно ли взять элемент очереди — видит ли оператор «Взять».</summary>
    public bool Claimable { get; init; }

    /// <summary>
    /// Only the summary is null-checked here. loc is handed on to the presentation helpers.
    /// </summary>
    public static AdminQueueCardView From(AdminQueueSummary s, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(s);

        // HasOverdue is true only when OverdueCount is non-null and above zero.
        return new AdminQueueCardView
        {
            Key = s.Key,
            Title = AdminQueuePresentation.Title(s.Key, loc),
            Count = s.Count,
            AgeLine = AdminQueuePresentation.AgeLine(s, loc),
            DeadlineLine = AdminQueuePresentation.DeadlineLine(s, loc),
            AnswerDeadlineLine = AdminQueuePresentation.AnswerDeadlineLine(s, loc),
            OverdueLine = AdminQueuePresentation.OverdueLine(s, loc),
            HasOverdue = s.OverdueCount is > 0,
            IsAlarm = AdminQueuePresentation.IsAlarm(s),
            Claimable = s.Claimable,
        };
    }

    /// <summary>
    /// The separator is always added, so an empty AgeLine gives " · " followed by the deadline
    /// text.
    /// </summary>
    public string SummaryLine => AgeLine + " · " + DeadlineLine;
}

/// <summary>Строка очереди: название сущности, возраст, дедлайн; цвет — только через флаг просрочки.</summary>
public sealed class AdminQueueRowView
{
    public Guid ItemId { get; init; }

    public string AutomationId => "Admin_Queues_Row_" + ItemId;

    /// <summary>
    /// Название сущности из карты подписей (<see cref="AdminQueueRowSource.LoadAsync"/>), а не
    /// сырой id.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Детализация вспомогательной строкой под названием.</summary>
    public string? Subtitle { get; init; }

    public string Age { get; init; } = string.Empty;

    public string DueLine { get; init; } = string.Empty;

    public string? ClaimedLine { get; init; }

    public bool IsLate { get; init; }

    /// <summary>Кто взял элемент очереди.</summary>
    public Guid? ClaimedByAdminId { get; init; }

    /// <summary>
    /// The lookup map is passed through to the presentation helpers without a null check here.
    /// </summary>
    public static AdminQueueRowView From(
        AdminQueueItem item,
        IReadOnlyDictionary<Guid, AdminQueueRowText> lookup,
        DateTime utcNow,
        Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(loc);

        // DueLine shows the due date as "dd.MM.yyyy HH:mm" through
        // SubscriptionDates.MoscowDateTime, or the "deadline not set" text when DueAt is null.
        // IsLate is true only for an explicit true, so a null IsOverdue counts as not late.
        return new AdminQueueRowView
        {
            ItemId = item.ItemId,
            Title = AdminQueuePresentation.RowTitle(item, lookup, loc),
            Subtitle = AdminQueuePresentation.RowSubtitle(item, lookup),
            Age = AdminQueuePresentation.RowAge(item, utcNow, loc),
            DueLine = item.DueAt is { } due
                ? string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_DueFmt"), SubscriptionDates.MoscowDateTime(due, "dd.MM.yyyy HH:mm"))
                : loc("AdminQueue_DeadlineNotSet"),
            ClaimedLine = AdminQueuePresentation.ClaimedLine(item, loc),
            IsLate = item.IsOverdue == true,
            ClaimedByAdminId = item.ClaimedByAdminId,
        };
    }
}
