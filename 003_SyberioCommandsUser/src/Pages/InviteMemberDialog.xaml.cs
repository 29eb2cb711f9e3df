/*
 * Modal dialog that collects an invitee email and role: Invite validates the trimmed email, stores
 * it with the role, and closes with DialogResult true, while Cancel closes with false, so callers
 * read Email and SelectedRole only after ShowDialog returns true.
 */
using System.Windows;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace Syberio.Commands.User.Pages
{
    public partial class InviteMemberDialog : Window
    {
        private static LocalizationService Loc => LocalizationService.Instance;

        public string Email { get; private set; } = string.Empty;
        public string SelectedRole { get; private set; } = "Member";

        public InviteMemberDialog()
        {
            InitializeComponent();
            // Clamping waits for SourceInitialized, when the window has a handle, and caps it at
            // 90% of the work area.
            SourceInitialized += (_, _) => WindowHelper.ClampToWorkArea(this, 0.9);
            EmailTextBox.Focus();
        }

        private void Invite_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailTextBox.Text?.Trim();

            if (string.IsNullOrEmpty(email))
            {
                ThemedMessageDialog.Show(Loc["Validation_EnterEmail"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                EmailTextBox.Focus();
                return;
            }

            if (!IsValidEmail(email))
            {
                ThemedMessageDialog.Show(Loc["Validation_EnterValidEmail"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                EmailTextBox.Focus();
                return;
            }

            Email = email;
            // The role comes from the selected item's Tag rather than its displayed text; with no
            // tagged item, the default role stays.
            if (RoleComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag != null)
            {
                SelectedRole = item.Tag.ToString() ?? "Member";
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
    }
}
