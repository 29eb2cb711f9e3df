/*
 * A modal window that requires a reason before a destructive action. Confirm is enabled only while
 * the typed text passes DangerousActionReason. Confirming stores the trimmed reason and sets
 * DialogResult to true.
 */
using System.Windows;

namespace IxveLor.Infrastructure.Wpf
{
    /// <summary>
    /// Shared dialog: a mandatory reason before a destructive operation.
    /// </summary>
    public partial class DangerousActionDialog : System.Windows.Window
    {
        public DangerousActionDialog(string message, string title)
        {
            InitializeComponent();
            Title = title;
            Message = message;
            // Makes the dialog its own binding source.
            DataContext = this;
            // Uses the same upper limit that validation enforces.
            ReasonTextBox.MaxLength = DangerousActionReason.MaxLength;
            ReasonTextBox.Focus();
        }

        public string Message { get; set; }

        public string ReasonText { get; set; } = string.Empty;

        /// <summary>
        /// Set only on confirm; it stays empty after cancel.
        /// </summary>
        public string Reason { get; private set; } = string.Empty;

        private void ReasonTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ConfirmButton.IsEnabled = DangerousActionReason.TryNormalize(
                ReasonTextBox.Text, out _);
        }

        private void Confirm_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Rechecked here so Reason is never taken from invalid text.
            if (!DangerousActionReason.TryNormalize(ReasonTextBox.Text, out var reason))
                return;
            Reason = reason;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
