/*
 * Login page that restores an earlier session automatically when it loads, or signs the user in
 * from the email and password form. A manual sign-in can branch through an account selection
 * dialog, which leads to a second LoginAsync call with the chosen account, and then through a
 * two-factor dialog whose verified result replaces the login result. On success the page raises
 * the auth-status change on LicenseEventBus and then LoginSuccessful. The three public events are
 * how the page hands control back to its host. SetLoading wraps each request, and errors appear in
 * the inline error border.
 */
using System;
using System.Threading.Tasks;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Events;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Views;
using FailureFunnel = IxveLor.Infrastructure.Diagnostics.FailureFunnel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Syberio.Commands.User.Pages
{
    public partial class LoginPage : Page
    {
        /// <summary>
        /// Taken from the root container and may be null; each method that uses it checks for null
        /// first and falls back to the form or an error message.
        /// </summary>
        private readonly AuthService _authService;

        private static LocalizationService Loc => LocalizationService.Instance;

        public event EventHandler<AuthUserInfo>? LoginSuccessful;
        public event EventHandler? RegisterRequested;
        public event EventHandler? ForgotPasswordRequested;

        public LoginPage()
        {
            InitializeComponent();

            // 从根容器获取 AuthService
            _authService = AppBootstrapper.TryGetService<AuthService>();

            // 显示版本号
            try
            {
                // Shows Major.Minor.Build. If the assembly has no version, the null-conditional
                // parts render empty, giving "v..". Only an exception falls back to v1.0.0.
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                VersionText.Text = $"v{version?.Major}.{version?.Minor}.{version?.Build}";
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                VersionText.Text = "v1.0.0";
            }

            // 页面加载时验证 token
            Loaded += async (s, e) =>
            {
                // Focus moves to the email box before the auto-login attempt, so the form is ready
                // for typing if the session is not restored.
                EmailTextBox.Focus();
                await TryAutoLoginAsync();
            };
        }

        /// <summary>
        /// 尝试自动登录（Token 验证 → Refresh Token）。
        /// </summary>
        private async Task TryAutoLoginAsync()
        {
            if (_authService == null)
                return;

            SetLoading(true, Loc["Auth_RestoringSession"]);

            try
            {
                // A failed result is not treated as an error; the page simply stays on the form.
                // Only a success that carries a user raises the events.
                var result = await _authService.TryAutoLoginAsync();

                // 成功时通知外壳切换视图
                if (result.IsSuccess && result.User != null)
                {
                    LicenseEventBus.RaiseAuthStatusChanged(isAuthenticated: true);
                    LoginSuccessful?.Invoke(this, result.User);
                }
            }
            catch (Exception ex)
            {
                // Any exception is recorded and the login form stays in place.
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
                // 自动登录失败，显示登录表单
            }
            finally
            {
                // Runs on every outcome, so the overlay is hidden and the login button re-enabled
                // even after an exception.
                SetLoading(false);
            }
        }

        /// <summary>
        /// Async void because it is an event handler; PerformLoginAsync catches its own exceptions,
        /// so none escape here.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            await PerformLoginAsync();
        }

        private async Task PerformLoginAsync()
        {
            // The email is trimmed, but the password is used exactly as typed.
            var email = EmailTextBox.Text?.Trim();
            var password = PasswordBox.Password;
            var rememberMe = RememberMeCheckBox.IsChecked ?? false;

            // The email is validated before the password, and focus moves to whichever field
            // failed.
            if (string.IsNullOrEmpty(email))
            {
                ShowError(Loc["Validation_EnterEmail"]);
                EmailTextBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowError(Loc["Validation_EnterPassword"]);
                PasswordBox.Focus();
                return;
            }

            HideError();
            SetLoading(true, Loc["Auth_SigningIn"]);

            try
            {
                // This check sits inside the try so that the finally still clears the loading
                // state set just above.
                if (_authService == null)
                {
                    ShowError(Loc["Error_AuthServiceUnavailable"]);
                    return;
                }

                var result = await _authService.LoginAsync(email, password, rememberMe);

                // When the credentials match several accounts, the overlay is hidden while the
                // modal dialog is open. Cancelling ends the attempt without a message; otherwise
                // the same credentials are resent with the chosen account id.
                if (result.RequiresAccountSelection && result.AvailableAccounts != null)
                {
                    SetLoading(false);
                    var selected = ShowAccountSelectionDialog(result.AvailableAccounts);
                    if (!selected.HasValue)
                        return;

                    SetLoading(true, Loc["Auth_SigningIn"]);
                    result = await _authService.LoginAsync(email, password, rememberMe,
                        selectedAccountId: selected);
                }

                // The two-factor step applies to the result of either login call above. The dialog
                // verifies against the service itself and returns the verified result, or null
                // when dismissed, which ends the attempt quietly.
                if (result.Requires2fa && !string.IsNullOrEmpty(result.TwoFactorToken))
                {
                    SetLoading(false);
                    var verified = ShowTwoFactorLoginDialog(result.TwoFactorToken, rememberMe);
                    if (verified == null)
                        return;

                    result = verified;
                }

                if (result.IsSuccess && result.User != null)
                {
                    var user = result.User;

                    // 触发登录成功通知（通知外壳状态变更）
                    LicenseEventBus.RaiseAuthStatusChanged(isAuthenticated: true);

                    LoginSuccessful?.Invoke(this, user);
                }
                else
                {
                    // RATE_LIMIT_EXCEEDED 优先按 code 判定（用户可能恰好输错一次后撞上限），
                    // 其次有 RetryAfter 的情形也视为限速提示；否则回退到凭据错误文案。
                    if (string.Equals(result.ErrorCode, "RATE_LIMIT_EXCEEDED", StringComparison.Ordinal))
                    {
                        // Rounds the wait up to whole seconds with a minimum of 1. For example,
                        // 2.3 s shows 3 and 0.2 s shows 1. The value -1 marks a missing RetryAfter
                        // and selects the message without a number.
                        var seconds = result.RetryAfter.HasValue
                            ? Math.Max(1, (int)Math.Ceiling(result.RetryAfter.Value.TotalSeconds))
                            : -1;
                        ShowError(seconds > 0
                            ? Loc.GetString("Auth_TooManyRequestsFmt", seconds)
                            : Loc["Auth_TooManyRequests"]);
                        return;
                    }

                    // Any other failure shows the server's message, or the invalid-credentials
                    // text when that message is null.
                    ShowError(result.ErrorMessage ?? Loc["Auth_InvalidCredentials"]);
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                // The raw exception message is inserted into the localized generic error format.
                ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or closed without a selection; the caller
        /// treats that as abandoning the login.
        /// </summary>
        private Guid? ShowAccountSelectionDialog(UserAccountInfo[] accounts)
        {
            var window = Window.GetWindow(this);
            var dialog = new AccountSelectionDialog(accounts) { Owner = window };
            if (dialog.ShowDialog() == true && dialog.SelectedAccount != null)
                return dialog.SelectedAccount.AccountId;
            return null;
        }

        private IxveLor.Infrastructure.ApiClient.AuthResult? ShowTwoFactorLoginDialog(
            string twoFactorToken,
            bool rememberMe)
        {
            if (_authService == null)
                return null;

            var window = Window.GetWindow(this);
            // The dialog receives the service, the token and the remember-me choice so that it can
            // complete the login itself.
            var dialog = new TwoFactorLoginDialog(_authService, twoFactorToken, rememberMe) { Owner = window };
            if (dialog.ShowDialog() == true && dialog.VerifiedResult != null)
                return dialog.VerifiedResult;
            return null;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 由外壳在检测到会话已失效（handshake 401）时调用，向用户解释为何回到登录页。
        /// </summary>
        public void ShowSessionExpiredNotice()
        {
            ShowError(Loc["Auth_SessionExpired"]);
        }

        private void HideError()
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A null text keeps the previous loading text, which is why the SetLoading(false) calls
        /// pass none.
        /// </summary>
        private void SetLoading(bool isLoading, string? text = null)
        {
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            if (text != null)
                LoadingText.Text = text;
            // Disabling the button blocks a second click while a request is running. Pressing
            // Enter in the password box checks the same flag before calling PerformLoginAsync.
            LoginButton.IsEnabled = !isLoading;
        }

        /// <summary>
        /// Enter in the email box only moves focus to the password box; it does not submit.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                PasswordBox.Focus();
            }
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
            {
                // The task is discarded because PerformLoginAsync records its own exceptions.
                _ = PerformLoginAsync();
            }
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            RegisterRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            ForgotPasswordRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ApiSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ApiSettingsDialog();
            // The client environment is reapplied only when the dialog is confirmed and the page
            // is hosted in a window.
            if (dialog.ShowDialog() == true)
            {
                var shellWindow = Window.GetWindow(this);
                if (shellWindow != null)
                {
                    ShellWindow.ApplyClientEnvironment(shellWindow);
                }
            }
        }
    }
}
