using System;
using System.Windows;

using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.Wpf
{
    /// <summary>
    /// Admin-only expiration edit. The operator sets the target local calendar
    /// date (Moscow), which becomes its end-of-that-day UTC instant. A reason
    /// is mandatory.
    /// </summary>
    public partial class LicenseExpirationDialog : System.Windows.Window
    {
        /// <summary>
        /// Captured at construction; decides whether a past date gets the extra warning.
        /// </summary>
        private readonly bool _isActive;
        private readonly DateTime? _currentExpiresAtUtc;

        // statusDisplay: the row's already-translated Status text, used only for
        // the inactive-target wording.
        public LicenseExpirationDialog(DateTime? currentExpiresAtUtc, bool isActive, string statusDisplay)
        {
            InitializeComponent();
            _isActive = isActive;
            _currentExpiresAtUtc = currentExpiresAtUtc;

            var localization = LocalizationService.Instance;
            MessageText.Text = isActive
                ? localization["LicenseMgmt_ChangeExpirationPrompt"]
                : string.Format(localization["LicenseMgmt_ChangeExpirationPromptInactiveFmt"], statusDisplay);
            ReasonTextBox.MaxLength = DangerousActionReason.MaxLength;
            // Seeded from the current expiration in Moscow; a license that
            // carries no expiration yet starts with no date selected.
            ExpirationDatePicker.SelectedDate = currentExpiresAtUtc.HasValue
                ? SubscriptionDates.ToMoscow(currentExpiresAtUtc.Value).Date
                : null;
            ExpirationDatePicker.Focus();
        }

        /// <summary>The chosen expiration as a UTC instant (the local date at end-of-day, Moscow).</summary>
        public DateTime NewExpiresAtUtc { get; private set; }
        public string Reason { get; private set; } = string.Empty;

        private void Input_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Both a chosen date and a valid reason are required before Confirm is enabled.
            ConfirmButton.IsEnabled = ExpirationDatePicker.SelectedDate is not null
                && DangerousActionReason.TryNormalize(ReasonTextBox.Text, out _);
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Rechecked on click rather than trusting the button state.
            if (ExpirationDatePicker.SelectedDate is not { } localDate
                || !DangerousActionReason.TryNormalize(ReasonTextBox.Text, out var reason))
                return;

            // Example: a picked date of the 17th becomes the last instant of the 17th in Moscow,
            // expressed in UTC.
            var newExpiresAtUtc = SubscriptionDates.EndOfMoscowDayUtc(localDate);
            var localization = LocalizationService.Instance;
            // Active licenses only: setting a past date on an active subscription
            // ends it immediately, so it leads with a warning. An inactive
            // subscription has nothing to end, so no prompt.
            if (_isActive && newExpiresAtUtc < DateTime.UtcNow
                && ThemedMessageDialog.Show(localization["LicenseMgmt_ExpirationInPastConfirm"],
                    localization["LicenseMgmt_ChangeExpirationTitle"],
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, this, null, null, null, true) != MessageBoxResult.Yes)
            {
                return;
            }
            // Runs after the past-date check; a past date never produces a shorten line, so at
            // most one warning shows.
            var shortenLine = LicenseExpirationChange.ShortenLine(
                _currentExpiresAtUtc, newExpiresAtUtc, DateTime.UtcNow);
            if (shortenLine is not null
                && ThemedMessageDialog.Show(shortenLine,
                    localization["LicenseMgmt_ChangeExpirationTitle"],
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, this, null, null, null, true) != MessageBoxResult.Yes)
            {
                return;
            }

            // Results are set only after every confirmation succeeded.
            NewExpiresAtUtc = newExpiresAtUtc;
            Reason = reason;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
