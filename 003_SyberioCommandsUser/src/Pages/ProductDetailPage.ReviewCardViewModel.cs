/*
 * Turns a ReviewItemResponse from the API into a flat card for binding. From fills every text
 * field once, using localized fallbacks where names are missing. The Visibility properties are
 * computed on each read from those fields, so blank blocks collapse and the values follow any
 * later change made through the public setters.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;
using System.Windows;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Отображаемая карточка отзыва: имя, ★, дата, текст, ответ разработчика.
/// Вычисляемые свойства прячут пустые блоки (дата всегда есть).
/// </summary>
public class ReviewCardViewModel
{
    public System.Guid Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Stars { get; set; } = string.Empty;
    public string DateText { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? Content { get; set; }
    public string ReplyHeader { get; set; } = string.Empty;
    public string? ReplyContent { get; set; }
    public string VersionText { get; set; } = string.Empty;

    /// <summary>
    /// VersionText comes from ReviewAtReviewText.VersionLine, and a blank or whitespace result
    /// hides the version line.
    /// </summary>
    public Visibility VersionVisibility =>
        string.IsNullOrWhiteSpace(VersionText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Свой отзыв — без кнопки жалобы.</summary>
    public bool? IsMine { get; set; }

    /// <summary>
    /// IsMine is nullable, and only an explicit true hides the report button, so both null and
    /// false show it.
    /// </summary>
    public Visibility ReportVisibility => IsMine == true ? Visibility.Collapsed : Visibility.Visible;

    public Visibility TitleVisibility =>
        string.IsNullOrWhiteSpace(Title) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ContentVisibility =>
        string.IsNullOrWhiteSpace(Content) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ReplyVisibility =>
        string.IsNullOrWhiteSpace(ReplyContent) ? Visibility.Collapsed : Visibility.Visible;

    public static ReviewCardViewModel From(ReviewItemResponse review)
    {
        var loc = LocalizationService.Instance;
        // The rating is clamped to 0..5 before the stars are built. For example, 3 gives "★★★☆☆",
        // 7 gives five filled stars and -2 gives five empty ones. The date is converted to local
        // time before formatting. ReplyHeader stays empty when there is no reply, and an empty
        // author name on the review or the reply falls back to Common_UnknownAuthor.
        var card = new ReviewCardViewModel
        {
            Id = review.Id,
            IsMine = review.IsMine,
            UserName = string.IsNullOrEmpty(review.UserName) ? loc["Common_UnknownAuthor"] : review.UserName,
            Stars = new string('★', System.Math.Clamp(review.Rating, 0, 5)) + new string('☆', 5 - System.Math.Clamp(review.Rating, 0, 5)),
            DateText = review.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy"),
            Title = review.Title,
            Content = review.Content,
            VersionText = ReviewAtReviewText.VersionLine(review.ReleaseVersionAtReview),
            ReplyHeader = review.Reply != null
                ? string.Format(loc["Reviews_DeveloperReplyFmt"], string.IsNullOrEmpty(review.Reply.AuthorName) ? loc["Common_UnknownAuthor"] : review.Reply.AuthorName)
                : string.Empty,
            ReplyContent = review.Reply?.Content
        };
        return card;
    }
}
