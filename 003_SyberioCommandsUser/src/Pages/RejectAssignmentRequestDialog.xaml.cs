/*
 * A modal dialog that collects a rejection reason. A non-empty summary is shown above the reason
 * box and an empty one hides it. The caller reads Reason after the dialog returns true.
 */
using System.Windows;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// 客户「退回」请求时的对话框——填一段退回原因发出去
    /// </summary>
    public partial class RejectAssignmentRequestDialog : Window
    {
        public RejectAssignmentRequestDialog(string requestSummary = null)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(requestSummary))
            {
                ContextText.Text = requestSummary;
            }
            else
            {
                ContextText.Visibility = Visibility.Collapsed;
            }

            Loaded += (_, _) => ReasonTextBox.Focus();
        }

        /// <summary>
        /// 客户填的退回原因——点「发送」后读；取消时为 null
        /// </summary>
        public string Reason { get; private set; }

        private void Reject_Click(object sender, RoutedEventArgs e)
        {
            // Reason is set only here, so cancelling leaves it null. The trimmed text may still be
            // empty.
            Reason = ReasonTextBox.Text?.Trim();
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog also closes it, and the
            // Close call follows.
            DialogResult = false;
            Close();
        }
    }
}
