/*
 * Drives an account security panel: it shows the two-factor status, opens the password, two-factor
 * and session dialogs, and reacts to what they return. On each Loaded event the control may fetch
 * the profile through the auth client and resolve it to an enabled, disabled or unknown state held
 * in one field. It then repaints the badge and button from that field. A parent that already holds
 * profile data can turn off AutoLoadProfile and push the state in with ApplyTwoFactorState
 * instead. The click handlers change that field only after a server call or setup dialog reports
 * success, then repaint again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syberio.Commands.User.Dialogs;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Security settings section.
    /// Controls: password change, two-factor authentication, session termination.
    /// Localized via LocalizationService.
    /// </summary>
    public partial class SecuritySection : UserControl
    {
        /// <summary>
        /// This field alone drives the two-factor badge and button. The profile load,
        /// ApplyTwoFactorState and the two-factor click handler write it. UpdateTwoFactorUI reads
        /// it, and the click handler uses it to choose the enable or disable path.
        /// </summary>
        private TwoFactorState _twoFactorState;
        /// <summary>
        /// Resolved again from the service locator on every load; when no auth client is registered
        /// it is null and the profile read is skipped.
        /// </summary>
        private AuthApiClient? _authClient;

        /// <summary>
        /// Each access returns the shared localization singleton, so strings are looked up fresh on
        /// every use.
        /// </summary>
        private static LocalizationService Loc => LocalizationService.Instance;

        // Transient: re-reads LoggerFactory.Default per call so the logger is never held
        // across construction and picks up a late assignment.
        private static IxveLor.Infrastructure.Logging.ILogger Log() =>
            IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("SecuritySection");

        /// <summary>
        /// Applies a known two-factor enabled/disabled state from co-located panel data, without making a
        /// duplicate profile request. Callers must only invoke this when that data is actually known.
        /// </summary>
        public void ApplyTwoFactorState(bool isEnabled)
        {
            // Only definite values map here, so this path never yields the unknown state; the
            // repaint follows at once.
            _twoFactorState = isEnabled ? TwoFactorState.Enabled : TwoFactorState.Disabled;
            UpdateTwoFactorUI();
        }

        /// <summary>
        /// When parent panel provides profile data, set to false to avoid duplicate profile API calls.
        /// </summary>
        public bool AutoLoadProfile { get; set; } = true;

        public SecuritySection()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent because PasswordForm is a named element that
            // only exists once the markup is loaded.
            PasswordForm.PasswordChanged += OnPasswordChanged;
            // Loaded can fire again each time the control re-enters the visual tree, so the status
            // is re-read on every load.
            Loaded += async (s, e) => await LoadSecurityStatusAsync();
        }

        private async Task LoadSecurityStatusAsync()
        {
            try
            {
                _authClient = AppBootstrapper.TryGetService<AuthApiClient>();

                // When skipped, _twoFactorState keeps its current value, for example one set
                // earlier by ApplyTwoFactorState, and only the UI and session labels refresh.
                if (AutoLoadProfile && _authClient != null)
                {
                    var profileResult = await _authClient.GetProfileAsync();
                    // The profile state only resolves to a definite enabled/disabled when the read genuinely
                    // succeeded: a failed read is Unknown.
                    _twoFactorState = TwoFactorOutcome.From(profileResult.IsSuccess, profileResult.Profile?.TwoFactorEnabled);
                    // Only the unknown outcome is logged; the next step repaints the UI for every
                    // outcome.
                    if (_twoFactorState == TwoFactorState.Unknown)
                        Log().Warning(
                            "Security: profile load failed, two-factor state is UNKNOWN. " +
                            "Это НЕ «второй фактор выключен» — узнать не удалось.",
                            null);
                }

                UpdateTwoFactorUI();

                // The current session is described by this machine's name, formatted into the
                // localized template, rather than by any server data.
                CurrentSessionDevice.Text = Loc.GetString("Security_CurrentDeviceFmt", System.Environment.MachineName);
                CurrentSessionInfo.Text = Loc["Common_CurrentSession"];
            }
            catch (Exception ex)
            {
                // Exceptions from the client call and from the UI updates both land here and are
                // recorded before the warning.
                FailureFunnel.Record(ex, nameof(LoadSecurityStatusAsync));
                Log().Warning(
                    "Security: loading status threw: " + ex.Message +
                    ". Это НЕ «второй фактор выключен» — узнать не удалось.",
                    null);

                // Repaints from the state the field held before the failure. For example, if
                // GetProfileAsync throws, a value set earlier by ApplyTwoFactorState is still
                // shown.
                UpdateTwoFactorUI();
            }
        }

        private void UpdateTwoFactorUI()
        {
            // Every value other than Enabled and Disabled falls to the default branch.
            switch (_twoFactorState)
            {
                case TwoFactorState.Disabled:
                TwoFactorStatusText.Text = Loc["Common_Disabled"];
                // Resource references rather than fixed brushes keep the badge following theme
                // dictionary changes.
                TwoFactorBadge.SetResourceReference(Border.BackgroundProperty, "ErrorBg");
                TwoFactorStatusText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorText");
                TwoFactorButton.Content = Loc["Security_Setup2FA"];
                TwoFactorButton.IsEnabled = true;
                    break;

                case TwoFactorState.Enabled:
                TwoFactorStatusText.Text = Loc["Common_Enabled"];
                TwoFactorBadge.SetResourceReference(Border.BackgroundProperty, "SuccessBg");
                TwoFactorStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessText");
                TwoFactorButton.Content = Loc["Security_Disable2FA"];
                TwoFactorButton.IsEnabled = true;
                    break;

                default:
                // Distinct from both above: the action stays unavailable until the state is known.
                TwoFactorStatusText.Text = Loc["Security_TwoFactorStateUnknown"];
                TwoFactorBadge.SetResourceReference(Border.BackgroundProperty, "BadgeDefaultBg");
                TwoFactorStatusText.SetResourceReference(TextBlock.ForegroundProperty, "BadgeDefaultFg");
                TwoFactorButton.Content = Loc["Security_Setup2FA"];
                // While the button is disabled, SetupTwoFactor_Click cannot be triggered from it,
                // so nothing is enabled or disabled on a guessed state.
                TwoFactorButton.IsEnabled = false;
                    break;
            }
        }

        private void OnPasswordChanged(object? sender, EventArgs e)
        {
            // After a successful change the session is invalid; return to the login page.
            var window = Window.GetWindow(this);
            // When the control is not hosted in a window, nothing happens and the user stays on
            // this page.
            if (window != null)
            {
                var loginPage = new LoginPage();
                window.Content = loginPage;
            }
        }

        private void TogglePasswordForm_Click(object sender, RoutedEventArgs e)
        {
            // The label mirrors the panel. For example, a visible panel becomes collapsed and the
            // label returns to the change action; a hidden panel opens and the label reads cancel.
            var isVisible = PasswordFormPanel.Visibility == Visibility.Visible;
            PasswordFormPanel.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
            PasswordToggleButton.Content = isVisible ? Loc["Security_ChangeAction"] : Loc["Common_Cancel"];
        }

        private async void SetupTwoFactor_Click(object sender, RoutedEventArgs e)
        {
            // Any state other than Enabled takes the enable path. Through the button that can only
            // be Disabled, because the unknown state disables the button.
            if (_twoFactorState == TwoFactorState.Enabled)
            {
                var disableDialog = new Disable2faDialog { Owner = Window.GetWindow(this) };
                var disableResult = disableDialog.ShowDialog();

                // ShowDialog returns a nullable bool; false or null cancels without sending any
                // request.
                if (disableResult == true)
                {
                    try
                    {
                        // Looked up again at click time rather than read from _authClient.
                        var authClient = AppBootstrapper.TryGetService<AuthApiClient>();
                        if (authClient is null)
                        {
                            NotificationService.Instance.ShowError(Loc["Error_AuthServiceUnavailable"], 5000);
                            return;
                        }

                        // The dialog's password and code are read after it has closed and sent as
                        // entered.
                        var disableOp = await authClient.Disable2faAsync(disableDialog.Password, disableDialog.Code);

                        if (!disableOp.IsSuccess)
                        {
                            // The server's message is preferred, and the localized fallback is
                            // used only when that message is null.
                            NotificationService.Instance.ShowError(disableOp.ErrorMessage ?? Loc["Security_Disable2faFailed"], 5000);
                            return;
                        }

                        // The local state changes only after a successful response; the profile is
                        // not read again.
                        _twoFactorState = TwoFactorState.Disabled;
                        UpdateTwoFactorUI();

                        ThemedMessageDialog.Show(
                            Loc["Security_2FADisabledMessage"],
                            Loc["Security_2FADisabledTitle"],
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        FailureFunnel.Record(ex, nameof(SetupTwoFactor_Click));
                        NotificationService.Instance.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), 5000);
                    }
                }
            }
            else
            {
                var enableDialog = new Enable2faDialog { Owner = Window.GetWindow(this) };
                var result = enableDialog.ShowDialog();

                if (result != true) return;

                // The password confirmed in the first dialog is passed to the setup dialog, so the
                // user enters it only once.
                var setupDialog = new TwoFactorSetupDialog(enableDialog.Password)
                {
                    Owner = Window.GetWindow(this)
                };

                var setupResult = setupDialog.ShowDialog();

                // Both checks are required: a true dialog result alone does not switch the state
                // unless the dialog also reports setup complete.
                if (setupResult == true && setupDialog.IsSetupComplete)
                {
                    _twoFactorState = TwoFactorState.Enabled;
                    UpdateTwoFactorUI();

                    // Backup codes are shown before the success message and skipped when setup
                    // returned none.
                    if (setupDialog.BackupCodes.Count > 0)
                    {
                        var backupDialog = new TwoFactorBackupCodesDialog(setupDialog.BackupCodes)
                        {
                            Owner = Window.GetWindow(this)
                        };
                        backupDialog.ShowDialog();
                    }

                    ThemedMessageDialog.Show(
                        Loc["Security_2FAEnabledMessage"],
                        Loc["Security_2FAEnabledTitle"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
        }

        private async void TerminateOtherSessions_Click(object sender, RoutedEventArgs e)
        {
            var result = ThemedMessageDialog.Show(
                Loc["Security_TerminateSessionsConfirm"],
                Loc["Security_TerminateSessionsTitle"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // The sender is restyled only when it is a Button; other senders get no busy
                    // state.
                    if (sender is Button btn)
                    {
                        btn.IsEnabled = false;
                        btn.Content = Loc["Security_TerminatingSession"];
                    }

                    var authClient = AppBootstrapper.TryGetService<AuthApiClient>();
                    if (authClient is null)
                    {
                        NotificationService.Instance.ShowError(Loc["Error_AuthServiceUnavailable"], 5000);
                        // This early return still runs the finally block, so the button is
                        // re-enabled.
                        return;
                    }

                    var sessionsOp = await authClient.TerminateOtherSessionsAsync();

                    if (!sessionsOp.IsSuccess)
                    {
                        NotificationService.Instance.ShowError(sessionsOp.ErrorMessage ?? Loc["Security_TerminateSessionsFailed"], 5000);
                        return;
                    }

                    ThemedMessageDialog.Show(
                        Loc["Security_SessionsTerminated"],
                        Loc["Security_SessionsTerminatedTitle"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex, nameof(TerminateOtherSessions_Click));
                    // Unlike the two-factor path, failures here appear in a modal dialog rather
                    // than a notification.
                    ThemedMessageDialog.Show(
                        string.Format(Loc["Error_GenericWithMessage"], ex.Message),
                        Loc["Common_Error"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                finally
                {
                    // Runs on success, failure, early return and exception alike, re-enabling the
                    // button and restoring its original label.
                    if (sender is Button btn)
                    {
                        btn.IsEnabled = true;
                        btn.Content = Loc["Security_TerminateAllOtherSessions"];
                    }
                }
            }
        }
    }
}
