using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// The view: the unified queue (both, newest first), what still needs an answer,
/// or the tickets alone.
/// </summary>
public enum FeedbackSegment
{
    All,
    AwaitingReply,
    Tickets
}

/// <summary>Joins the two pages into one queue, and decides what is awaiting an answer.</summary>
public static class FeedbackInbox
{
    /// <summary>Reviews per page.</summary>
    public const int ReviewPageSize = 100;

    /// <summary>Tickets per page.</summary>
    public const int TicketPageSize = 50;

    /// <summary>The most pages pulled from each list.</summary>
    public const int MaxPages = 5;

    /// <summary>The only ticket state where the developer still owes an answer.</summary>
    public const string TicketOpen = "Open";

    /// <summary>A review with no reply yet.</summary>
    public static bool IsAwaitingReply(DeveloperReviewDto review)
    {
        ArgumentNullException.ThrowIfNull(review);
        return !review.HasReply;
    }

    /// <summary>A ticket that is still open.</summary>
    public static bool IsAwaitingReply(DevTicketListDto ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        // The status comparison ignores case, so "open" and "OPEN" count as awaiting, and a null
        // status does not.
        return string.Equals(ticket.Status, TicketOpen, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both lists, one queue, newest first — the developer's most recent activity on
    /// top. A review without <c>UpdatedAt</c> is ordered by its creation.
    /// </summary>
    public static IReadOnlyList<FeedbackItem> Merge(
        IEnumerable<DeveloperReviewDto> reviews,
        IEnumerable<DevTicketListDto> tickets)
    {
        ArgumentNullException.ThrowIfNull(reviews);
        ArgumentNullException.ThrowIfNull(tickets);

        var fromReviews = reviews.Select(r => new FeedbackItem
        {
            Kind = FeedbackKind.Review,
            Id = r.Id,
            ProductName = r.ProductName,
            Author = r.UserName,
            Title = string.IsNullOrWhiteSpace(r.Title) ? r.Content ?? string.Empty : r.Title!,
            Rating = r.Rating,
            At = r.UpdatedAt ?? r.CreatedAt,
            AwaitingReply = IsAwaitingReply(r),
            Review = r
        });

        var fromTickets = tickets.Select(t => new FeedbackItem
        {
            Kind = FeedbackKind.Ticket,
            Id = t.Id,
            ProductName = t.ProductName ?? string.Empty,
            Author = t.CreatedByUserEmail ?? string.Empty,
            Title = t.Subject,
            At = t.LastResponseAt ?? t.CreatedAt,
            AwaitingReply = IsAwaitingReply(t),
            Ticket = t
        });

        // OrderByDescending is a stable sort, so on equal stamps the reviews stay ahead of the
        // tickets and each keeps its input order. The stamps are compared as stored, with no
        // conversion between kinds.
        return fromReviews.Concat(fromTickets).OrderByDescending(i => i.At).ToList();
    }

    /// <summary>The chosen view over the queue.</summary>
    public static IEnumerable<FeedbackItem> InSegment(IEnumerable<FeedbackItem> items, FeedbackSegment segment)
    {
        ArgumentNullException.ThrowIfNull(items);
        return segment switch
        {
            FeedbackSegment.AwaitingReply => items.Where(i => i.AwaitingReply),
            FeedbackSegment.Tickets => items.Where(i => i.IsTicket),
            _ => items
        };
    }

    /// <summary>
    /// Both lists, every item. Exhaustion measured, not assumed: not just while the
    /// server keeps returning full pages (which finds the end only a page late, and
    /// once more after a boundary that lands exactly), but while it has handed back
    /// fewer items than its own <c>TotalCount</c>. The page cap stops a
    /// misbehaving server turning that refinement into a loop.
    /// </summary>
    public static async Task<FeedbackLoad> LoadAsync(
        Func<int, int, Task<DeveloperResult<PagedReviewsResult>>> reviewsPage,
        Func<int, int, Task<DeveloperResult<PagedResult<DevTicketListDto>>>> ticketsPage,
        int reviewPageSize = ReviewPageSize,
        int ticketPageSize = TicketPageSize,
        int maxPages = MaxPages,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(reviewsPage);
        ArgumentNullException.ThrowIfNull(ticketsPage);

        var reviewsTask = Collect(reviewsPage, reviewPageSize, maxPages,
            static r => r.Items, static r => r.TotalCount,
            "Nepodařilo se načíst hodnocení.", ct);
        var ticketsTask = Collect(ticketsPage, ticketPageSize, maxPages,
            static t => t.Items, static t => t.TotalCount,
            "Nepodařilo se načíst tikety.", ct);

        await Task.WhenAll(reviewsTask, ticketsTask).ConfigureAwait(false);
        // Both tasks have already completed, so these awaits only unwrap the tuples. A failure in
        // either list arrives as an Error string rather than an exception, so one list failing
        // leaves the other shown.
        var (reviews, reviewsTotal, reviewsError) = await reviewsTask.ConfigureAwait(false);
        var (tickets, ticketsTotal, ticketsError) = await ticketsTask.ConfigureAwait(false);

        // A paging race (a row shifting between page fetches) can hand the same Id
        // back twice, and the UI must never see that; the first of each is kept.
        // TotalCount stays the server's figure, so page math is untouched.
        reviews = reviews.GroupBy(r => r.Id).Select(g => g.First()).ToList();
        tickets = tickets.GroupBy(t => t.Id).Select(g => g.First()).ToList();

        return new FeedbackLoad
        {
            Items = Merge(reviews, tickets),
            ReviewsShown = reviews.Count,
            ReviewsTotal = Math.Max(reviewsTotal, reviews.Count),
            TicketsShown = tickets.Count,
            TicketsTotal = Math.Max(ticketsTotal, tickets.Count),
            ReviewsError = reviewsError,
            TicketsError = ticketsError
        };
    }

    private static async Task<(List<T> Items, int Total, string? Error)> Collect<TPage, T>(
        Func<int, int, Task<DeveloperResult<TPage>>> page,
        int pageSize,
        int maxPages,
        Func<TPage, List<T>> items,
        Func<TPage, int> total,
        string failure,
        CancellationToken ct)
        where TPage : class
    {
        var collected = new List<T>();
        var declared = 0;
        // Pages are numbered from 1. The loop runs at most maxPages round trips per list, so with
        // the defaults that is up to 500 reviews and 250 tickets.
        for (var p = 1; p <= maxPages; p++)
        {
            // A superseded reload must be able to stop here — each iteration is an
            // HTTP round trip.
            ct.ThrowIfCancellationRequested();
            var result = await page(p, pageSize).ConfigureAwait(false);
            if (!result.IsSuccess || result.Data is null)
                return (new List<T>(), 0, result.ErrorMessage ?? LocalizationService.Instance[failure]);

            var batch = items(result.Data);
            collected.AddRange(batch);
            declared = total(result.Data);

            // Short page = end of list (the common path); reaching the server's own
            // declared total = all of it, which also spares the extra empty page an
            // exactly full last page would otherwise cost.
            if (batch.Count < pageSize || collected.Count >= declared)
                break;
        }
        // When maxPages ends the loop, declared is the last page's TotalCount, which can exceed
        // the items collected.
        return (collected, declared, null);
    }

    /// <summary>
    /// A stamp shown in local time: today with its time, yesterday, or the date,
    /// the latter two optionally followed by the time.
    /// </summary>
    public static string RelativeWhen(DateTime at, DateTime now, bool withTime = false)
    {
        // ToLocal applies only to the item's stamp. The caller's now must already be local, or the
        // day boundaries shift.
        var local = ToLocal(at);
        var time = withTime ? " " + local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        // Today shows its time whatever withTime says. The localized template receives the local
        // DateTime as argument 0, so the format string decides how the time is printed.
        if (local.Date == now.Date) return string.Format(LocalizationService.Instance["FeedbackToday"], local);
        if (local.Date == now.Date.AddDays(-1)) return LocalizationService.Instance["FeedbackYesterday"] + time;
        // This is a fixed day-month-year pattern under the invariant culture, not the user's
        // culture, e.g. "5. 3. 2024".
        return local.ToString("d. M. yyyy", System.Globalization.CultureInfo.InvariantCulture) + time;
    }

    /// <summary>
    /// Server stamps in UTC are shown in local time. Unspecified stays as given,
    /// as does a stamp that is already local.
    /// </summary>
    public static DateTime ToLocal(DateTime at) =>
        at.Kind == DateTimeKind.Utc ? at.ToLocalTime() : at;

    /// <summary>Five glyphs rather than "3/5"; a rating out of range shows as its number.</summary>
    public static string Stars(int rating) =>
        rating is < 0 or > 5
            ? rating.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : new string('★', rating) + new string('☆', 5 - rating);
}
