/*
 * Collects a refund reason from the user behind a confirmation checkbox. The confirm button is
 * enabled only when the trimmed reason reaches MinReasonLength and the box is checked.
 * Confirm_Click repeats the length check before setting DialogResult, and the caller reads Reason
 * afterwards. RefundTerms builds the notice text shown in the dialog.
 */
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Syberio.Commands.User.Pages
{
    public partial class RefundRequestDialog : Window
    {
        private static LocalizationService Loc => LocalizationService.Instance;
        /// <summary>
        /// Reason is trimmed on every read, so leading and trailing spaces never count toward the
        /// minimum or reach the caller.
        /// </summary>
        public string Reason => ReasonTextBox.Text.Trim();

        public RefundRequestDialog(string productName, string amount, bool isAutoRefund, string? refundDeadline)
        {
            InitializeComponent();

            ProductNameText.Text = productName;
            AmountText.Text = amount;

            RefundNoticeText.Text = RefundTerms.Notice(isAutoRefund, refundDeadline);
        }

        private void ConfirmCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateConfirmButtonState();
        }

        private void ReasonTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateConfirmButtonState();
        }

        private void UpdateConfirmButtonState()
        {
            // For example, "  too short " trims to 9 characters, which is below 10, so the button
            // stays disabled even with the box checked.
            var hasReason = ReasonTextBox.Text.Trim().Length >= MinReasonLength;
            var isChecked = ConfirmCheckBox.IsChecked == true;
            ConfirmButton.IsEnabled = hasReason && isChecked;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            var reason = ReasonTextBox.Text.Trim();
            // This repeats the enablement rule, so a reason that is too short is rejected with a
            // message even if the click arrives.
            if (reason.Length < MinReasonLength)
            {
                ThemedMessageDialog.Show(string.Format(Loc["Refund_ReasonMinLengthFmt"], MinReasonLength),
                    Loc["Refund_DialogTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // In WPF, setting DialogResult on a window opened with ShowDialog closes it and
            // returns the value to the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    public partial class RefundRequestDialog
    {
        /// <summary>
        /// Минимальная длина причины возврата. Используется в UI-проверке
        /// и в сообщении.
        /// </summary>
        private const int MinReasonLength = 10;
    }

    /// <summary>
    /// Текст уведомления для RefundRequestDialog. Вынесено из диалога, чтобы
    /// покрыть юнит-тестами.
    /// </summary>
    public static class RefundTerms
    {
        private static LocalizationService Loc => LocalizationService.Instance;

        /// <summary>
        /// ISO-дедлайн → локальное "dd.MM.yyyy HH:mm"; null/непарсируемо → null.
        /// </summary>
        public static string? DeadlineText(string? refundDeadline)
        {
            // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts correctly. A
            // timestamp with no zone has Unspecified kind, and ToLocalTime treats it as UTC. Input
            // that is empty or cannot be parsed gives null.
            if (string.IsNullOrEmpty(refundDeadline)
                || !DateTime.TryParse(
                    refundDeadline,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var deadline))
                return null;
            return deadline.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }

        public static string Notice(bool isAutoRefund, string? deadlineText)
        {
            // The manual notice is used whenever the refund is not automatic or the text is null
            // or empty. Otherwise the text is inserted into the auto-refund format.
            if (!isAutoRefund || string.IsNullOrEmpty(deadlineText))
                return Loc["Refund_ManualNotice"];

            return string.Format(Loc["Refund_AutoAvailableFmt"], deadlineText);
        }
    }
}
