/*
 * Collects a one-to-five star rating with an optional title and body, then creates a review for
 * the product or, when built through the editing constructor, updates an existing one through the
 * reviews API client. Star clicks and text changes all funnel into UpdateSubmitState, which gates
 * the Submit button. On success the dialog records the review id, sets DialogResult to true and
 * closes; on failure it stays open and shows a localized message.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Modal dialog for submitting or editing a product review.
/// </summary>
public partial class WriteReviewDialog : Window
{
    private static LocalizationService Loc => LocalizationService.Instance;

    private readonly Guid _productId;
    /// <summary>
    /// Set only by the editing constructor; when it has a value, Submit_Click updates this review
    /// instead of creating one.
    /// </summary>
    private readonly Guid? _editingReviewId;
    private int _rating;
    /// <summary>
    /// Blocks a second submit while a request is awaited and is reset in the finally block.
    /// </summary>
    private bool _isSubmitting;

    /// <summary>
    /// Id of the submitted review. Set after a successful submit.
    /// </summary>
    public Guid CreatedReviewId { get; private set; }

    public WriteReviewDialog(Guid productId, string productName)
    {
        InitializeComponent();
        _productId = productId;
        ProductNameText.Text = productName ?? string.Empty;
    }

    public WriteReviewDialog(Guid productId, string productName, Guid reviewId, int rating, string? title, string? content)
        : this(productId, productName)
    {
        _editingReviewId = reviewId;
        // Clamping keeps a stored rating inside the five stars; for example 7 becomes 5 and -1
        // becomes 0.
        _rating = Math.Clamp(rating, 0, 5);
        UpdateStars();
        TitleBox.Text = title ?? string.Empty;
        ContentBox.Text = content ?? string.Empty;
        Title = Loc["Reviews_EditTitle"];
        SubmitButton.Content = Loc["Reviews_EditSave"];
        // Recomputes Submit's enabled state from the prefilled rating and text.
        UpdateSubmitState();
    }

    private void Star_Click(object sender, RoutedEventArgs e)
    {
        // Each star button's Tag holds its rating as a string; a click whose tag does not parse is
        // ignored.
        if (sender is Button btn && btn.Tag is string tag && int.TryParse(tag, out var value))
        {
            _rating = value;
            UpdateStars();
            UpdateSubmitState();
        }
    }

    private void UpdateStars()
    {
        var stars = new[] { Star1, Star2, Star3, Star4, Star5 };
        // Stars with an index below the rating are filled, so a rating of 3 fills Star1 to Star3
        // and leaves Star4 and Star5 empty.
        for (int i = 0; i < stars.Length; i++)
            stars[i].Content = i < _rating ? "★" : "☆";
    }

    private void Input_Changed(object sender, TextChangedEventArgs e) => UpdateSubmitState();

    private void UpdateSubmitState()
    {
        // Either a title or a body is enough, and whitespace-only text counts as empty.
        var hasContent = !string.IsNullOrWhiteSpace(TitleBox.Text)
                         || !string.IsNullOrWhiteSpace(ContentBox.Text);
        SubmitButton.IsEnabled = !_isSubmitting && _rating >= 1 && hasContent;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting) return;

        var apiClient = AppBootstrapper.TryGetService<ReviewsApiClient>();
        if (apiClient is null) { ShowError(Loc["Common_ApiClientUnavailable"]); return; }

        _isSubmitting = true;
        UpdateSubmitState();
        HideError();

        try
        {
            // Blank fields are sent as null instead of empty strings; other text is trimmed.
            var title = string.IsNullOrWhiteSpace(TitleBox.Text) ? null : TitleBox.Text.Trim();
            var content = string.IsNullOrWhiteSpace(ContentBox.Text) ? null : ContentBox.Text.Trim();

            if (_editingReviewId is Guid editedId)
            {
                var response = await apiClient.UpdateReviewAsync(editedId, _rating, title, content);
                if (response.IsSuccess)
                {
                    CreatedReviewId = editedId;
                    DialogResult = true;
                    Close();
                    return;
                }

                ShowError(response.ErrorMessage ?? Loc["Reviews_SubmitError"]);
                return;
            }

            var createResponse = await apiClient.CreateReviewAsync(_productId, _rating, title, content);

            // A success response without data is handled as a failure and goes on to the
            // error-code mapping.
            if (createResponse.IsSuccess && createResponse.Data is not null)
            {
                CreatedReviewId = createResponse.Data.ReviewId;
                DialogResult = true;
                Close();
                return;
            }

            // For the license error the server's own message is used when present.
            var message = createResponse.ErrorCode switch
            {
                "ALREADY_REVIEWED"       => Loc["Reviews_AlreadyReviewed"],
                "REVIEW_REQUIRES_LICENSE" => createResponse.ErrorMessage ?? Loc["Reviews_SubmitError"],
                "INVALID_RATING"         => Loc["Reviews_RatingRequired"],
                "CONTENT_REQUIRED"       => Loc["Reviews_TextRequired"],
                _                        => Loc["Reviews_SubmitError"],
            };
            ShowError(message);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "Submit_Click");
            ShowError(Loc["Reviews_SubmitError"]);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the button is re-enabled
            // whenever the dialog stays open.
            _isSubmitting = false;
            UpdateSubmitState();
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
}
