/*
 * A modal dialog that reports one review. The checked radio button's Tag sets the violation type,
 * and submit is enabled only while that type is not Unspecified. Submit sends the review id, the
 * type and an optional trimmed description through ReviewsApiClient. On success it sets Reported
 * and closes with DialogResult true. On failure it stays open and shows text from
 * ReportReviewDisplay, which turns error codes into localized messages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// 举报评价——选一个违规类型（必填），可补一段说明，点「确认举报」发出去。
    /// 刻意不读不回任何处置详情——只提交一条反馈。
    /// </summary>
    public partial class ReportReviewDialog : Window
    {
        private readonly Guid _reviewId;
        private readonly ReviewsApiClient _client;
        /// <summary>
        /// Starts as Unspecified. Type_Checked and the finally block in Submit_Click enable submit
        /// only when this holds another value.
        /// </summary>
        private ReviewViolation _violation = ReviewViolation.Unspecified;

        public ReportReviewDialog(Guid reviewId)
        {
            InitializeComponent();
            _reviewId = reviewId;
            _client = AppBootstrapper.TryGetService<ReviewsApiClient>();
        }

        /// <summary>
        /// 本地化服务快捷访问
        /// </summary>
        private static LocalizationService Loc => LocalizationService.Instance;

        /// <summary>
        /// 提交是否成功——成功后调用方刷新评价区（隐藏「举报」按钮）
        /// </summary>
        public bool Reported { get; private set; }

        /// <summary>
        /// 五个违规类型之一被选中时启用「确认举报」按钮——不选不让提交
        /// </summary>
        private void Type_Checked(object sender, RoutedEventArgs e)
        {
            // A missing or unknown Tag maps to Unspecified, which disables submit.
            _violation = ((sender as RadioButton)?.Tag as string) switch
            {
                "Spam" => ReviewViolation.Spam,
                "Inappropriate" => ReviewViolation.Inappropriate,
                "FakeReview" => ReviewViolation.FakeReview,
                "Harassment" => ReviewViolation.Harassment,
                "Other" => ReviewViolation.Other,
                _ => ReviewViolation.Unspecified,
            };
            SubmitButton.IsEnabled = _violation != ReviewViolation.Unspecified;
        }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            // With no client, the error shows and the submit button keeps its current state.
            if (_client == null)
            {
                ShowError(Loc["Error_ServerConnectionFailed"]);
                return;
            }

            try
            {
                // The button is disabled while the request is awaited, so a second click cannot
                // send another report.
                SubmitButton.IsEnabled = false;
                // An empty or whitespace-only description is sent as null rather than as an empty
                // string.
                var description = string.IsNullOrWhiteSpace(DescriptionBox.Text)
                    ? null
                    : DescriptionBox.Text.Trim();

                var response = await _client.ReportReviewAsync(_reviewId, _violation, description);
                if (response.IsSuccess)
                {
                    // Reported is set before Close, so the caller can read it once ShowDialog
                    // returns.
                    Reported = true;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError(ReportReviewDisplay.MessageFor(response.ErrorCode, response.ErrorMessage));
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
            }
            finally
            {
                // This restores the button from the current selection after a failure or an
                // exception. It also runs after a successful Close.
                SubmitButton.IsEnabled = _violation != ReviewViolation.Unspecified;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// 举报评价的错误码展示映射——静态定义表
    /// </summary>
    public static class ReportReviewDisplay
    {
        /// <summary>
        /// Four known codes get fixed localized text. Any other code, including null, uses the
        /// server message unless it is blank; for example, code "X" with message " " yields the
        /// Error_ServerConnectionFailed text.
        /// </summary>
        public static string MessageFor(string errorCode, string serverMessage)
        {
            var loc = LocalizationService.Instance;
            return errorCode switch
            {
                "ALREADY_REPORTED" => loc["ReviewReport_Error_AlreadyReported"],
                "CANNOT_REPORT_OWN" => loc["ReviewReport_Error_CannotReportOwn"],
                "REVIEW_NOT_VISIBLE" => loc["ReviewReport_Error_NotVisible"],
                "REVIEW_NOT_FOUND" => loc["ReviewReport_Error_NotFound"],
                _ => string.IsNullOrWhiteSpace(serverMessage) ? loc["Error_ServerConnectionFailed"] : serverMessage,
            };
        }
    }
}
