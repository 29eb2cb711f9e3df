using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// The view's row shape: the same item, the words translated, the stamp computed
/// once — lazily would show a different "now" from the one that decided "today".
/// </summary>
public sealed class FeedbackRow
{
    private static LocalizationService Loc => LocalizationService.Instance;

    private readonly FeedbackItem _item;
    private readonly string _when;

    public FeedbackRow(FeedbackItem item, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(item);
        _item = item;
        // The stamp is computed once with the now passed in. Rows built in one pass with the same
        // now therefore all agree on what counts as today.
        _when = FeedbackInbox.RelativeWhen(item.At, now);
    }

    public FeedbackItem Item => _item;
    public Guid Id => Item.Id;
    public bool IsTicket => Item.IsTicket;

    /// <summary>
    /// The icon is decided only by Kind. A review shows a star and a ticket shows a speech bubble.
    /// </summary>
    public string Icon => Item.IsTicket ? "💬" : "⭐";
    public string Author => Item.Author;
    public string When => _when;
    public string Title => Item.Title;

    /// <summary>"Produkt A · ★★★★☆" — the kind and the rating, without a legend to read.</summary>
    public string Subline =>
        Item.IsTicket
            ? Item.ProductName + " · " + Loc["FeedbackTicketKind"]
            : Item.ProductName + " · " + FeedbackInbox.Stars(Item.Rating);
}
