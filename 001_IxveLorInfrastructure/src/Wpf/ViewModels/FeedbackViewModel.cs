using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Mvvm;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// Which feedback collection a row came from. Review and Ticket ids are
/// separate sequences and either side failing to load is possible, so the
/// kind rides along on the row rather than being assumed from position.
/// </summary>
public enum FeedbackKind
{
    Review,
    Ticket
}

/// <summary>
/// The customer's feedback as the API stored it — reviews and tickets on one
/// list. It is a display of what was sent, so nothing here is editable.
/// </summary>
public sealed class FeedbackItem
{
    /// <summary>Which collection this row came from.</summary>
    public FeedbackKind Kind { get; init; }

    /// <summary>The record id.</summary>
    public Guid Id { get; init; }

    /// <summary>Name of the product this is about.</summary>
    public string ProductName { get; init; } = string.Empty;

    /// <summary>Display name of whoever wrote it.</summary>
    public string Author { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    /// <summary>The rating the customer gave this product.</summary>
    public int Rating { get; init; }

    /// <summary>
    /// Timestamp of the record as the API returned it; no time zone conversion happens here.
    /// </summary>
    public DateTime At { get; init; }

    /// <summary>
    /// A ticket the customer has written in since the last reply, the API's
    /// awaitingReply flag.
    /// </summary>
    public bool AwaitingReply { get; init; }

    /// <summary>Set iff <see cref="IsReview"/>; null on a ticket.</summary>
    public DeveloperReviewDto? Review { get; init; }

    /// <summary>Set iff <see cref="IsTicket"/>; null on a review.</summary>
    public DevTicketListDto? Ticket { get; init; }

    /// <summary>
    /// Derived from Kind alone, so it stays consistent with the Review/Ticket payload only if
    /// whoever builds the row sets both to match.
    /// </summary>
    public bool IsReview => Kind == FeedbackKind.Review;
    public bool IsTicket => Kind == FeedbackKind.Ticket;
}

/// <summary>
/// The customer's feedback record, read back from the API. Reviews and tickets
/// are two endpoints, so either side can be missing while the other loaded.
/// </summary>
public sealed class FeedbackLoad
{
    /// <summary>
    /// Holds rows of both kinds together; use Kind or IsReview/IsTicket to tell them apart, not
    /// their position in the list.
    /// </summary>
    public IReadOnlyList<FeedbackItem> Items { get; init; } = Array.Empty<FeedbackItem>();

    /// <summary>Reviews actually fetched, of <see cref="ReviewsTotal"/>. Tracked per
    /// kind because either endpoint can fail.</summary>
    public int ReviewsShown { get; init; }
    /// <summary>
    /// Total available on the server. Greater than ReviewsShown only when more existed than were
    /// fetched. Example: 50 shown of 72 makes IsTruncated true.
    /// </summary>
    public int ReviewsTotal { get; init; }
    /// <summary>
    /// Tickets fetched, counted separately from reviews so one endpoint failing leaves the other's
    /// numbers intact.
    /// </summary>
    public int TicketsShown { get; init; }
    public int TicketsTotal { get; init; }

    /// <summary>Why the reviews could not be loaded; null if they loaded.</summary>
    public string? ReviewsError { get; init; }
    /// <summary>Why the tickets could not be loaded; null if they loaded.</summary>
    public string? TicketsError { get; init; }

    /// <summary>Either collection ran past its page, so the shown count is not the whole story.</summary>
    public bool IsTruncated => ReviewsTotal > ReviewsShown || TicketsTotal > TicketsShown;
}
