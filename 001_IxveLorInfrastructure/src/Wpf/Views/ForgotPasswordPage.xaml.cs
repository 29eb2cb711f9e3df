/*
 * Drives a two-step password reset: the user enters an email to request a code, then enters that
 * code with a new password. Step 1 validates the email, checks a per-email resend cooldown and
 * calls the auth client; on success it remembers the email, records the send time and reveals the
 * step-2 panel. A one-second DispatcherTimer repaints the resend button from the cooldown store
 * until the wait reaches zero. Step 2 validates the code and password locally before calling the
 * reset endpoint with the remembered email. Every request path disables the send and submit
 * buttons while it runs and reports failures through the inline message borders.
 */
using System;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Views
{
    /// <summary>
    /// Forgot Password flow: enter email → receive 6-digit code → enter code + new password.
    /// </summary>
    public partial class ForgotPasswordPage : Page
    {
        /// <summary>
        /// Null when the service container has no AuthApiClient; every request path checks for this
        /// and shows a service-unavailable message instead of calling it.
        /// </summary>
        private readonly AuthApiClient? _authApiClient;
        private readonly DispatcherTimer _resendTimer;
        /// <summary>
        /// Captured once in the constructor, before any code assigns Content, so the XAML binding
        /// can be restored after countdown text has replaced it.
        /// </summary>
        private readonly global::System.Windows.Data.Binding? _resendButtonContentBinding;
        /// <summary>
        /// Set only after a code was sent, or when the cooldown shows one was sent recently; the
        /// resend and reset calls both target this address.
        /// </summary>
        private string? _resetEmail;
        /// <summary>
        /// Cooldowns are looked up per email, so switching to a different address is not blocked by
        /// an earlier address's wait.
        /// </summary>
        private readonly ResendCooldownStore _resendCooldownStore = new();

        private static LocalizationService L => LocalizationService.Instance;

        public event EventHandler? BackToLoginRequested;

        public ForgotPasswordPage()
        {
            InitializeComponent();
            _authApiClient = AppBootstrapper.TryGetService<AuthApiClient>();
            // Assigning Content directly later removes this binding, which is why it is kept here.
            _resendButtonContentBinding = global::System.Windows.Data.BindingOperations.GetBinding(
                _resendCodeButton,
                Button.ContentProperty);
            _resendTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _resendTimer.Tick += ResendTimer_Tick;
            // Stopping the timer on unload keeps ticks from updating the button while the page is
            // not shown.
            Loaded += OnPageLoaded;
            Unloaded += OnPageUnloaded;
        }

        private void ResendTimer_Tick(object? sender, EventArgs e)
        {
            RefreshResendButtonState();
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            _emailBox.Focus();
        }

        private void OnPageUnloaded(object sender, RoutedEventArgs e)
        {
            _resendTimer.Stop();
        }

        /// <summary>Switches to step 2 (code entry).</summary>
        private void SwitchToStep2()
        {
            _step1Panel.Visibility = Visibility.Collapsed;
            _step2Panel.Visibility = Visibility.Visible;
            _codeBox.Focus();
        }

        private void StartResendCountdown()
        {
            RefreshResendButtonState();
            _resendTimer.Start();
        }

        private void RefreshResendButtonState()
        {
            // With no remembered email there is nothing to wait for, so the remaining time is
            // treated as zero and the button is enabled.
            var remaining = string.IsNullOrEmpty(_resetEmail)
                ? TimeSpan.Zero
                : _resendCooldownStore.GetRemaining(_resetEmail);

            if (remaining <= TimeSpan.Zero)
            {
                // Once the wait has run out the timer stops itself, so StartResendCountdown is
                // needed again to resume ticking after the next send.
                _resendTimer.Stop();
                _resendCodeButton.IsEnabled = true;
                if (_resendButtonContentBinding != null)
                {
                    // Reapplying the saved binding returns the button to its localized label;
                    // without it the last countdown text would stay on the button.
                    global::System.Windows.Data.BindingOperations.SetBinding(
                        _resendCodeButton,
                        Button.ContentProperty,
                        _resendButtonContentBinding);
                }
                else
                {
                    _resendCodeButton.Content = L["Login.ForgotPassword.Count.ResendCode"];
                }

                return;
            }

            _resendCodeButton.IsEnabled = false;
            // For example, with 42 seconds left the button stays disabled and shows the cooldown
            // format string filled with the formatted seconds; each tick refreshes this text.
            _resendCodeButton.Content = string.Format(
                L["Login.ForgotPassword.Count.ResendAfterCoolDown"],
                ResendCooldownStore.FormatSeconds(remaining));
        }

        /// <summary>Shows the inline error message. Hides the inline notice.</summary>
        private void ShowStep1Error(string message)
        {
            _errorTextStep1.Text = message;
            _errorBorderStep1.Visibility = Visibility.Visible;
            HideStep2Error();
        }

        private void HideStep1Error()
        {
            _errorBorderStep1.Visibility = Visibility.Collapsed;
        }

        /// <summary>Shows the inline notice. Hides the inline error message.</summary>
        private void ShowStep2Error(string message)
        {
            _errorTextStep2.Text = message;
            _errorBorderStep2.Visibility = Visibility.Visible;
            HideStep1Error();
        }

        private void HideStep2Error()
        {
            _errorBorderStep2.Visibility = Visibility.Collapsed;
        }

        private void SetLoading(bool loading, string? loadingText = null)
        {
            _loadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            // A null text keeps the previous loading label, which is how SetLoading(false) in the
            // finally blocks hides the panel without touching its text.
            if (loadingText != null)
                _loadingText.Text = loadingText;
            // Disabling both buttons also blocks the Enter-key shortcuts, which check IsEnabled
            // before starting another request.
            _sendCodeButton.IsEnabled = !loading;
            _submitButton.IsEnabled = !loading;
        }

        private static bool IsValidEmailFormat(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the 6-digit code to the entered email. Uses the /forgot-password endpoint
        /// and switches to the code entry on success.
        /// </summary>
        private async System.Threading.Tasks.Task SendCodeAsync()
        {
            var email = _emailBox.Text?.Trim();
            if (string.IsNullOrEmpty(email))
            {
                ShowStep1Error(L["Login.ForgotPassword.Error.EnterEmail"]);
                _emailBox.Focus();
                return;
            }

            if (!IsValidEmailFormat(email))
            {
                ShowStep1Error(L["Login.ForgotPassword.Error.EmailInvalidFormat"]);
                _emailBox.Focus();
                return;
            }

            // If a code was sent to this address recently, no request is made: the page moves
            // straight to code entry and shows how long to wait before resending.
            var remaining = _resendCooldownStore.GetRemaining(email);
            if (remaining > TimeSpan.Zero)
            {
                _resetEmail = email;
                SwitchToStep2();
                ShowStep1Error(string.Format(L["Login.ForgotPassword.Wait.After"], ResendCooldownStore.FormatSeconds(remaining)));
                StartResendCountdown();
                return;
            }

            HideStep1Error();
            HideStep2Error();
            SetLoading(true, L["Login.ForgotPassword.Sending"]);

            try
            {
                // This return still runs the finally block, so the loading panel is hidden and the
                // buttons are enabled again.
                if (_authApiClient == null)
                {
                    ShowStep1Error(L["Login.ForgotPassword.ServiceUnavailable"]);
                    return;
                }

                var result = await _authApiClient.ForgotPasswordAsync(email);

                if (!result.IsSuccess)
                {
                    // A server-supplied message takes priority; the localized failure text is used
                    // only when the result carries none.
                    ShowStep1Error(result.ErrorMessage ?? L["Login.ForgotPassword.Failed"]);
                    return;
                }

                // The email is remembered and the cooldown started only after the server reports
                // success, so a failed attempt can be retried at once.
                _resetEmail = email;
                _resendCooldownStore.MarkSent(email);

                // The green-style notice border is used here for the "code sent" confirmation
                // rather than an error.
                ShowStep2Error(L["Login.ForgotPassword.SentSecurityCode"]);

                SwitchToStep2();
                StartResendCountdown();
            }
            catch (Exception ex)
            {
                // The exception is recorded with an operation tag and source name, then its
                // message is shown to the user inside the generic error text.
                global::IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(
                    ex,
                    "forgot-password.send.submit",
                    "ForgotPasswordPage");
                ShowStep1Error(string.Format(L["Login.ForgotPassword.GenericError"], ex.Message));
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Validate all step-2 inputs. Returns true if they are valid.
        /// Password rules: ≥8 chars, at least 1 number + 1 symbol.
        /// </summary>
        private (bool ok, string? code, string? pw) ValidateStep2()
        {
            // The code is trimmed, but the passwords are used exactly as typed, including
            // surrounding spaces.
            var code = _codeBox.Text?.Trim();
            var pw = _newPasswordBox.Password;
            var confirm = _confirmPasswordBox.Password;

            // Code: must be exactly 6 chars
            if (string.IsNullOrEmpty(code) || code.Length != 6)
            {
                ShowStep1Error(L["Login.ForgotPassword.Error.CodeLength"]);
                _codeBox.Focus();
                return (false, null, null);
            }

            // New password: must not be empty
            if (string.IsNullOrEmpty(pw))
            {
                ShowStep1Error(L["Login.ForgotPassword.Error.PasswordRequired"]);
                _newPasswordBox.Focus();
                return (false, null, null);
            }

            // Minimum length
            if (pw.Length < 8)
            {
                ShowStep1Error(L["Login.ForgotPassword.Error.PasswordLength8"]);
                _newPasswordBox.Focus();
                return (false, null, null);
            }

            // Must have at least 1 digit AND 1 non-alphanumeric symbol
            bool hasNumber = false;
            bool hasSymbol = false;
            // Any character that is neither letter nor digit counts as a symbol, including spaces;
            // "abcdefg1!" passes, while "abcdefgh1" fails for lack of a symbol.
            foreach (var ch in pw)
            {
                // char.IsDigit also accepts Unicode decimal digits from other scripts, not just
                // 0-9.
                if (char.IsDigit(ch)) hasNumber = true;
                else if (!char.IsLetterOrDigit(ch)) hasSymbol = true;
            }

            if (!hasNumber || !hasSymbol)
            {
                ShowStep1Error(L["Login.Error.PasswordStrength"]);
                _newPasswordBox.Focus();
                return (false, null, null);
            }

            // Confirm password
            if (pw != confirm)
            {
                ShowStep1Error(L["Login.ForgotPassword.Error.PasswordsMismatch"]);
                // Only the confirmation box is cleared, so the user retypes just that field.
                _confirmPasswordBox.Clear();
                _confirmPasswordBox.Focus();
                return (false, null, null);
            }

            // Code and password are non-null whenever ok is true, which is what the null-forgiving
            // operators in SubmitResetAsync rely on.
            return (true, code, pw);
        }

        private async System.Threading.Tasks.Task SubmitResetAsync()
        {
            var (ok, code, pw) = ValidateStep2();
            if (!ok) return;

            HideStep1Error();
            HideStep2Error();
            SetLoading(true, L["Login.ForgotPassword.Archiving"]);

            try
            {
                // Without a remembered email there is no address to reset, so this is reported the
                // same way as a missing auth client.
                if (_authApiClient == null || string.IsNullOrEmpty(_resetEmail))
                {
                    ShowStep1Error(L["Login.ForgotPassword.ServiceUnavailable"]);
                    return;
                }

                // The reset uses the email from the send step, not the current contents of the
                // email box, so edits made after sending have no effect.
                var result = await _authApiClient.ResetPasswordAsync(_resetEmail, code!, pw!);

                if (result.IsSuccess)
                {
                    // On success the notice explains the next step and the step-2 panel is hidden;
                    // returning to login is left to the back link.
                    ShowStep2Error(L["Login.ForgotPassword.PasswordReset.Instructions"]);
                    _step2Panel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ShowStep1Error(result.ErrorMessage ?? L["Login.ForgotPassword.Error.ResetInvalidInfo"]);
                }
            }
            catch (Exception ex)
            {
                global::IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(
                    ex,
                    "forgot-password.resend.verify",
                    "ForgotPasswordPage");
                ShowStep1Error(string.Format(L["Login.ForgotPassword.GenericError"], ex.Message));
            }
            finally
            {
                SetLoading(false);
            }
        }

        private async void OnSendCodeClick(object sender, RoutedEventArgs e)
        {
            await SendCodeAsync();
        }

        private void OnEmailKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter && _sendCodeButton.IsEnabled)
                _ = SendCodeAsync();
        }

        /// <summary>
        /// Resend the 6-digit code to the same email. Uses the /forgot-password endpoint.
        /// Does NOT navigate away — keeps the code entry visible.
        /// </summary>
        private async void OnResendCodeClick(object sender, RoutedEventArgs e)
        {
            // Resend does nothing before a first successful send or cooldown hit has set the
            // email, or when the auth client is missing.
            if (string.IsNullOrEmpty(_resetEmail) || _authApiClient == null)
                return;

            var remaining = _resendCooldownStore.GetRemaining(_resetEmail);
            // A click during the cooldown only restates the remaining wait and restarts the
            // countdown, without calling the server.
            if (remaining > TimeSpan.Zero)
            {
                ShowStep1Error(string.Format(L["Login.ForgotPassword.Wait.After"], ResendCooldownStore.FormatSeconds(remaining)));
                StartResendCountdown();
                return;
            }

            HideStep1Error();
            HideStep2Error();
            SetLoading(true, L["Login.ForgotPassword.Sending"]);

            try
            {
                var result = await _authApiClient.ForgotPasswordAsync(_resetEmail);

                if (!result.IsSuccess)
                {
                    ShowStep1Error(result.ErrorMessage ?? L["Login.ForgotPassword.Failed"]);
                    return;
                }

                // The cooldown restarts only after a successful resend, and the page stays on code
                // entry throughout.
                _resendCooldownStore.MarkSent(_resetEmail);
                ShowStep2Error(L["Login.ForgotPassword.ResentSecurityCode"]);
                StartResendCountdown();
            }
            catch (Exception ex)
            {
                global::IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(
                    ex,
                    "forgot-password.resend.submit",
                    "ForgotPasswordPage");
                ShowStep1Error(string.Format(L["Login.ForgotPassword.GenericError"], ex.Message));
            }
            finally
            {
                SetLoading(false);
            }
        }

        private void OnCodeKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter moves focus through the fields in order; only the confirmation box submits.
            if (e.Key == System.Windows.Input.Key.Enter)
                _newPasswordBox.Focus();
        }

        private void OnNewPasswordKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
                _confirmPasswordBox.Focus();
        }

        private async void OnContinueClick(object sender, RoutedEventArgs e)
        {
            await SubmitResetAsync();
        }

        private void OnConfirmPasswordKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter && _submitButton.IsEnabled)
                _ = SubmitResetAsync();
        }

        private void OnBackToLoginClick(object sender, RoutedEventArgs e)
        {
            // The page leaves navigation to whoever subscribes to this event; with no subscriber
            // the click does nothing.
            BackToLoginRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
