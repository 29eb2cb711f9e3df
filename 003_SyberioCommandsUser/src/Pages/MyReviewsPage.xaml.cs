using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Logging;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// User page: the signed-in user's own product reviews, each with its
/// publication status shown, because a review pending moderation or hidden
/// is not visible in the product's public review list.
///
/// Load states: a retryable error state, an empty state when the list comes
/// back empty, and the last stored copy (dated) when the server cannot be
/// reached.
/// </summary>
public partial class MyReviewsPage : Page
{
    /// <summary>
    /// Stays null until the first load resolves it; delete checks it, so a delete from a failed
    /// first load shows the connection error instead of calling out.
    /// </summary>
    private ReviewsApiClient? _client;

    /// <summary>Current localization lookup.</summary>
    private static LocalizationService Loc => LocalizationService.Instance;

    public MyReviewsPage()
    {
        InitializeComponent();
        // Every Loaded event reloads, so navigating back to this page fetches the list again
        // rather than reusing the last render.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Loads this user's own reviews through <see cref="ReviewsApiClient.GetMyReviewsAsync"/>.
    /// </summary>
    private async Task LoadAsync()
    {
        // The banner is cleared up front so a stale offline notice never survives a later
        // successful load, error or empty state.
        StoredDataBanner.Visibility = Visibility.Collapsed;
        try
        {
            _client = AppBootstrapper.TryGetService<ReviewsApiClient>();
            if (_client == null)
            {
                ShowLoadFailed(Loc["Error_ServerConnectionFailed"]);
                return;
            }

            // The stored copy is keyed per account, so one user's offline list is never shown to
            // another account on the same machine.
            var viewStore = OfflineViewStore.ForCurrentAccount(LoggerFactory.Default.CreateLogger(nameof(MyReviewsPage)));
            var result = await _client.GetMyReviewsAsync();
            // A successful fetch renews the stored copy.
            if (result.IsSuccess && result.Data != null)
            {
                // Saved before display so the stored copy always reflects the latest successful
                // fetch, including an empty list.
                viewStore.Save("my-reviews", result.Data);
                Show(result.Data);
                return;
            }

            // Otherwise, when the store allows it, show whatever the user
            // last had, dated.
            if (OfflineViewStore.ShouldServeStored(result.IsSuccess, result.ErrorCode))
            {
                // A stored copy is only tried when the store says the failure qualifies; other
                // failures fall through to the server's own message.
                var stored = viewStore.Load<List<MyReviewResponse>>("my-reviews");
                // A missing entry or null payload means nothing was ever saved for this account,
                // so the connection error is shown instead.
                if (stored?.Value is not null)
                {
                    Show(stored.Value);
                    // Shown after Show so the date banner appears together with the stored list;
                    // Show never touches the banner.
                    ShowStoredDataBanner(stored.SavedAt);
                    return;
                }

                ShowLoadFailed(Loc["Error_ServerConnectionFailed"]);
                return;
            }

            // The server's envelope message wins; the generic localized text covers a failure that
            // came back without one.
            ShowLoadFailed(result.ErrorMessage ?? Loc["Reviews_LoadError"]);
        }
        catch (Exception ex)
        {
            // The exception is recorded and logged, then turned into the error state, so the async
            // Loaded handler never throws into WPF.
            FailureFunnel.Record(ex);
            LoggerFactory.Default.CreateLogger(nameof(MyReviewsPage))
                .Warning(
                    $"Failed to load my reviews: {ex.Message}"
                );
            // Generic frame + technical detail, localized: a raw
            // ex.Message must not become the primary UI copy.
            ShowLoadFailed(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
        }
    }

    /// <summary>
    /// Shows the returned reviews: the empty state when the response carried
    /// none, otherwise one card per review.
    /// </summary>
    private void Show(IReadOnlyList<MyReviewResponse> reviews)
    {
        // An empty response is a real result, not a failure: it gets the catalog call-to-action
        // rather than the retry state.
        if (reviews.Count == 0)
        {
            ShowEmpty();
            return;
        }

        // Materialized once so the bindings see a fixed list of cards built at load time.
        ReviewsList.ItemsSource = reviews.Select(MyReviewCardViewModel.From).ToList();
        ShowOnly(ReviewsList);
    }

    /// <summary>Shows the "no reviews yet" state.</summary>
    private void ShowEmpty()
    {
        // ItemsSource is cleared so a hidden list does not keep cards from a previous load.
        ReviewsList.ItemsSource = null;
        ShowOnly(StatePanel);
        StateText.Text = Loc["Reviews_MyEmpty"];
    }

    /// <summary>
    /// Shows the error state with the given message.
    /// </summary>
    private void ShowLoadFailed(string message)
    {
        ReviewsList.ItemsSource = null;
        ShowOnly(ErrorState);
        ErrorText.Text = message;
    }

    /// <summary>Shows exactly one of the page's three mutually exclusive states.</summary>
    private void ShowOnly(UIElement state)
    {
        // Any new top-level state must be added here, or it will stay visible alongside the
        // others.
        UIElement[] states = { StatePanel, ErrorState, ReviewsList };
        foreach (var element in states)
        {
            // Compared by reference: the argument must be one of these three fields, otherwise all
            // three collapse.
            element.Visibility = ReferenceEquals(element, state) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Retries the load after a failure.</summary>
    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    /// <summary>Asks the host window to return to the catalog page (empty state CTA).</summary>
    private void GoToCatalog_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the page is hosted in any window other than UserWindow.
        if (Window.GetWindow(this) is UserWindow userWindow)
        {
            userWindow.NavigateTo(UserRoute.Catalog);
        }
    }

    // Offline: the last stored copy of this list is shown with its capture date.
    private void ShowStoredDataBanner(DateTime savedAtUtc)
    {
        // Saved time is treated as UTC and shown in local time, e.g. 14:30 UTC reads 16:30 on a
        // UTC+2 machine.
        StoredDataText.Text = string.Format(Loc["Panel_StoredDataFromFmt"], savedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        StoredDataBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Edits one of the current user's own reviews through
    /// <see cref="WriteReviewDialog"/>. On save the list is reloaded.
    /// </summary>
    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The card's DataContext identifies which review was clicked; any other sender is ignored.
        if (sender is not Button { DataContext: MyReviewCardViewModel review })
        {
            return;
        }

        // Edit reopens the write dialog with the review id, so saving updates this review instead
        // of creating a new one.
        var dialog = new WriteReviewDialog(review.ProductId, review.ProductName, review.Id, review.Rating, review.Title, review.Content)
        {
            Owner = Window.GetWindow(this)
        };
        // Only a confirmed save reloads; cancelling leaves the list as it was.
        if (dialog.ShowDialog() == true)
        {
            // The change needs moderation again, so the confirmation says the
            // review is now hidden until it is reviewed.
            ThemedMessageDialog.Show(
                Loc["Reviews_EditSavedHidden"],
                Loc["Reviews_EditTitle"]);
            await LoadAsync();
        }
    }

    /// <summary>
    /// Deletes one of the current user's own reviews after confirmation, and
    /// updates the list immediately.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Same DataContext lookup as edit, so the delete targets exactly the clicked card.
        if (sender is not Button { DataContext: MyReviewCardViewModel review })
        {
            return;
        }

        if (_client == null)
        {
            // No client: say so instead of silently doing nothing.
            ShowLoadFailed(Loc["Error_ServerConnectionFailed"]);
            return;
        }

        // Anything but OK, including closing the dialog, cancels the delete with no server call.
        if (ThemedMessageDialog.Show(
                Loc["Reviews_DeleteConfirm"],
                Loc["Reviews_DeleteConfirmButton"],
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            var result = await _client.DeleteReviewAsync(review.Id);
            if (result.IsSuccess)
            {
                ThemedMessageDialog.Show(
                    Loc["Reviews_Deleted"],
                    Loc["Reviews_MyTitle"]);
                // After a successful delete the list is refetched from the server instead of the
                // card being removed locally.
                await LoadAsync();
                return;
            }

            ShowDeleteRefusal(result.ErrorCode, result.ErrorMessage);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
            LoggerFactory.Default.CreateLogger(nameof(MyReviewsPage))
                .Warning(
                    $"Failed to delete review {review.Id}: {ex.Message}"
                );
            // A null code makes the refusal text fall through to this formatted message, since a
            // transport failure has no envelope code.
            ShowDeleteRefusal(null, string.Format(Loc["Error_GenericWithMessage"], ex.Message));
        }
    }

    /// <summary>
    /// Shows why a review could not be deleted — one place for the server's
    /// own envelope message and the transport catch-all, so neither can
    /// silently disappear from the UI.
    /// </summary>
    private void ShowDeleteRefusal(string? errorCode, string? serverMessage)
    {
        ThemedMessageDialog.Show(
            MyReviewsDisplay.DeleteRefusalMessage(errorCode, serverMessage),
            Loc["Reviews_MyTitle"],
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

}

/// <summary>
/// The localized wording of why a review could not be deleted. When the
/// review the user acted on is already gone, a local message says so instead
/// of the generic server envelope.
/// </summary>
public static class MyReviewsDisplay
{
    /// <summary>The message to show for a refused delete envelope.</summary>
    public static string DeleteRefusalMessage(string? errorCode, string? serverMessage)
    {
        var loc = LocalizationService.Instance;
        // Both codes mean the review is already gone, so the user is told to refresh instead of
        // seeing a server message.
        if (errorCode == "REVIEW_NOT_FOUND" || errorCode == "REVIEW_DELETED")
        {
            return loc["Reviews_MyGoneRefresh"];
        }

        // A blank or missing server message falls back to the connection-failed text, so the
        // dialog never shows empty.
        return string.IsNullOrWhiteSpace(serverMessage)
            ? loc["Error_ServerConnectionFailed"]
            : serverMessage!;
    }
}

/// <summary>
/// View model for one of the user's own reviews, carrying the product it was
/// written about and whether the studio has replied to it.
/// Publication status comes from <see cref="MyReviewState"/>.
/// </summary>
public class MyReviewCardViewModel
{
    /// <summary>Review id — the edit/delete targets this row.</summary>
    public Guid Id { get; set; }

    /// <summary>Product id — fed back to the write dialog on edit.</summary>
    public Guid ProductId { get; set; }

    /// <summary>Name of the product this review was written about, for attribution.</summary>
    public string ProductName { get; set; } = string.Empty;

    /// <summary>Rating as an integer (carried to the write dialog on edit).</summary>
    public int Rating { get; set; }

    /// <summary>Five-star string ("★★★★☆") for the card header.</summary>
    public string Stars { get; set; } = string.Empty;

    /// <summary>Creation date, already rendered for display.</summary>
    public string DateText { get; set; } = string.Empty;

    /// <summary>"Edited" marker, empty when the review was never edited.</summary>
    public string EditedText { get; set; } = string.Empty;

    /// <summary>"IxveLor version" attribution line, empty when unknown.</summary>
    public string VersionText { get; set; } = string.Empty;

    /// <summary>Visibility of <see cref="VersionText"/>.</summary>
    public Visibility VersionVisibility => string.IsNullOrWhiteSpace(VersionText)
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>The review's publication state.</summary>
    public MyReviewState State { get; set; }

    /// <summary>Optional title.</summary>
    public string Title { get; set; }

    /// <summary>The review text itself.</summary>
    public string Content { get; set; }

    /// <summary>Visibility of the title line (collapsed when empty).</summary>
    public Visibility TitleVisibility => string.IsNullOrWhiteSpace(Title)
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>Visibility of the review body (collapsed when empty).</summary>
    public Visibility ContentVisibility => string.IsNullOrWhiteSpace(Content)
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>Visibility of the "edited" marker (collapsed when never edited).</summary>
    public Visibility EditedVisibility => string.IsNullOrWhiteSpace(EditedText)
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>Whether the status badge needs to be shown at all (non-Visible states).</summary>
    public Visibility StatusVisibility => State != MyReviewState.Visible
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>Badge text for the review's state.</summary>
    public string StatusBadgeText => State switch
    {
        MyReviewState.Hidden => LocalizationService.Instance["Reviews_MyHiddenBadge"],
        MyReviewState.Pending => LocalizationService.Instance["Reviews_MyPendingBadge"],
        MyReviewState.RemovedByModerator => LocalizationService.Instance["Reviews_MyRemovedBadge"],
        MyReviewState.Visible => string.Empty,
        _ => LocalizationService.Instance["Reviews_MyUnknownStateBadge"],
    };

    /// <summary>One-line explanation under the review body.</summary>
    public string StatusNoteText => State switch
    {
        MyReviewState.Hidden => LocalizationService.Instance["Reviews_MyHiddenNote"],
        MyReviewState.Pending => LocalizationService.Instance["Reviews_MyPendingNote"],
        MyReviewState.RemovedByModerator => LocalizationService.Instance["Reviews_MyRemovedNote"],
        MyReviewState.Visible => string.Empty,
        _ => LocalizationService.Instance["Reviews_MyUnknownStateNote"],
    };

    /// <summary>The Edit button is shown for every state except a review
    /// removed by a moderator.</summary>
    public Visibility EditVisibility => State != MyReviewState.RemovedByModerator
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>Whether the studio has posted a reply to this review.</summary>
    public Visibility ReplyVisibility { get; set; } = Visibility.Collapsed;

    /// <summary>
    /// Maps the wire status onto <see cref="MyReviewState"/>, case-insensitively
    /// against the English wire literals.
    /// </summary>
    private static MyReviewState StateFrom(string? status)
    {
        // Anything unrecognized, including null, becomes Unknown and shows the unknown-state badge
        // and note instead of failing.
        if (string.Equals(status, "Visible", StringComparison.OrdinalIgnoreCase))
        {
            return MyReviewState.Visible;
        }

        if (string.Equals(status, "Hidden", StringComparison.OrdinalIgnoreCase))
        {
            return MyReviewState.Hidden;
        }

        if (string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase))
        {
            return MyReviewState.Pending;
        }

        if (string.Equals(status, "RemovedByModerator", StringComparison.OrdinalIgnoreCase))
        {
            return MyReviewState.RemovedByModerator;
        }

        return MyReviewState.Unknown;
    }

    /// <summary>
    /// Builds the card view model from one returned review.
    /// </summary>
    public static MyReviewCardViewModel From(MyReviewResponse review)
    {
        // Only the stars are clamped: a rating of 7 renders five filled stars, -1 renders five
        // empty ones, while Rating keeps the raw value for the edit dialog.
        var clamped = Math.Clamp(review.Rating, 0, 5);
        var card = new MyReviewCardViewModel
        {
            Id = review.Id,
            ProductId = review.ProductId,
            ProductName = review.ProductName,
            Rating = review.Rating,
            Stars = new string('★', clamped) + new string('☆', 5 - clamped),
            DateText = review.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy"),
            Title = review.Title,
            Content = review.Content,
            EditedText = review.UpdatedAt.HasValue
                ? string.Format(LocalizationService.Instance["Reviews_MyEditedAtFmt"], review.UpdatedAt.Value.ToLocalTime().ToString("dd.MM.yyyy"))
                : string.Empty,
            VersionText = ReviewAtReviewText.VersionLine(review.ReleaseVersionAtReview),
            State = StateFrom(review.Status),
            ReplyVisibility = review.HasReply ? Visibility.Visible : Visibility.Collapsed
        };
        return card;
    }

}
