/*
 * A WPF registration page. It reads the email, first name, last name, account name and two
 * password boxes, checks them locally, then calls AuthService.RegisterAsync with auto-login on and
 * a language taken from the current UI culture. On success it shows a message, pauses one second,
 * raises the auth-status change and then RegisterSuccessful with the returned user. On failure it
 * maps the server error code to localized text. The Enter key moves focus from field to field in
 * the form's order. Enter in the confirm box submits the same way the button does. SetLoading
 * disables the button for the whole call.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Events;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// 注册页面代码隐藏类
    /// </summary>
    public partial class RegisterPage : Page
    {
        /// <summary>
        /// Can be null. PerformRegistrationAsync checks for that and shows an error message instead
        /// of calling it.
        /// </summary>
        private readonly AuthService _authService;

        public RegisterPage()
        {
            InitializeComponent();

            // 初始化服务
            _authService = AppBootstrapper.TryGetService<AuthService>();

            // 动态获取版本号
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                VersionText.Text = $"v{version?.Major}.{version?.Minor}.{version?.Build}";
            }
            catch (System.Exception ex)
            {
                // A failed version lookup only falls back to a fixed label; the page still builds.
                FailureFunnel.Record(ex, ".ctor");
                VersionText.Text = "v1.0.0";
            }

            // 页面加载时聚焦到第一个输入框
            Loaded += (s, e) => EmailTextBox.Focus();
        }

        /// <summary>
        /// 注册成功事件
        /// </summary>
        public event System.EventHandler<AuthUserInfo> RegisterSuccessful;

        /// <summary>
        /// 返回登录请求事件
        /// </summary>
        public event System.EventHandler BackToLoginRequested;

        /// <summary>
        /// 本地化服务快捷访问
        /// </summary>
        private static LocalizationService Loc => LocalizationService.Instance;

        // ==================== 事件处理 ====================

        /// <summary>
        /// 注册按钮点击
        /// </summary>
        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // This is an async void handler, so an exception escaping here would not reach a
            // caller. PerformRegistrationAsync catches its own exceptions.
            await PerformRegistrationAsync();
        }

        /// <summary>
        /// 执行注册
        /// </summary>
        private async Task PerformRegistrationAsync()
        {
            // 获取输入值
            var email = EmailTextBox.Text?.Trim();
            // The name and account fields are never validated. They are passed on trimmed, and may
            // be empty.
            var firstName = FirstNameTextBox.Text?.Trim();
            var lastName = LastNameTextBox.Text?.Trim();
            var accountName = AccountNameTextBox.Text?.Trim();
            // Passwords are not trimmed, so leading and trailing spaces count toward the length
            // and the match checks.
            var password = PasswordBox.Password;
            var confirmPassword = ConfirmPasswordBox.Password;

            // 客户端验证
            if (string.IsNullOrEmpty(email))
            {
                ShowError(Loc["Validation_EnterEmail"]);
                EmailTextBox.Focus();
                return;
            }

            // A value such as "a@b" that only passes the empty check still goes through the
            // MailAddress parse here.
            if (!IsValidEmail(email))
            {
                ShowError(Loc["Validation_EnterValidEmail"]);
                EmailTextBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowError(Loc["Validation_EnterPassword"]);
                PasswordBox.Focus();
                return;
            }

            // Length counts UTF-16 characters, so 7 characters are rejected and 8 pass.
            if (password.Length < 8)
            {
                ShowError(Loc["Security_PasswordMinLength"]);
                PasswordBox.Focus();
                return;
            }

            // Only the confirm box is cleared; the first password is kept so the user retypes just
            // one field.
            if (password != confirmPassword)
            {
                ShowError(Loc["Security_PasswordsMustMatch"]);
                ConfirmPasswordBox.Clear();
                ConfirmPasswordBox.Focus();
                return;
            }

            // 清除之前的消息
            HideError();
            // Old messages are hidden only after every check passes. A failed check replaces the
            // message through ShowError instead.
            HideSuccess();

            // 显示加载状态
            SetLoading(true, Loc["Register_Registering"]);

            try
            {
                // This check sits inside the try so that the finally block still calls
                // SetLoading(false) and re-enables the button.
                if (_authService == null)
                {
                    ShowError(Loc["Error_AuthServiceUnavailable"]);
                    return;
                }

                // 传入姓和名，账户名可空
                var result = await _authService.RegisterAsync(
                    email,
                    password,
                    firstName,
                    lastName,
                    accountName,
                    autoLogin: true,
                    language: IxveLor.Infrastructure.ApiClient.AuthApiClient.ParticipantLanguageOf(Loc.CurrentCulture));

                // Success needs both the flag and a user object; a success flag with no user is
                // treated as a failure.
                if (result.IsSuccess && result.User != null)
                {
                    // The overlay stays up and the button stays disabled through the one-second
                    // pause, since SetLoading(false) runs only in finally. The auth-status event
                    // fires before RegisterSuccessful.
                    ShowSuccess(Loc["Auth_AccountCreated"]);

                    // 等待一下让用户看到成功消息
                    await Task.Delay(1000);

                    // 触发授权变化事件（跨域通讯）
                    LicenseEventBus.RaiseAuthStatusChanged(isAuthenticated: true);

                    // 触发注册成功事件 - 由 PaletteManager 切换到主面板
                    RegisterSuccessful?.Invoke(this, result.User);
                }
                else
                {
                    // ErrorCode may be null, which falls to the default branch of
                    // GetUserFriendlyError.
                    ShowError(GetUserFriendlyError(result.ErrorCode, result.ErrorMessage));
                }
            }
            catch (System.Exception ex)
            {
                FailureFunnel.Record(ex, "PerformRegistrationAsync");
                // The exception text is inserted into a localized template.
                ShowError(string.Format(Loc["Error_ConnectionWithMessage"], ex.Message));
            }
            finally
            {
                // This runs on every path, including the early return when the service is missing.
                SetLoading(false);
            }
        }

        /// <summary>
        /// 验证邮箱格式
        /// </summary>
        private static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                // Any parse exception, including one for empty input, means invalid.
                return false;
            }
        }

        // ==================== UI 辅助方法 ====================

        /// <summary>
        /// 显示错误消息
        /// </summary>
        private void ShowError(string message)
        {
            // ShowError and ShowSuccess each hide the other, so at most one message box is
            // visible.
            ErrorText.Text = message;
            ErrorBorder.Visibility = Visibility.Visible;
            HideSuccess();
        }

        /// <summary>
        /// 隐藏错误消息
        /// </summary>
        private void HideError()
        {
            ErrorBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 显示成功消息
        /// </summary>
        private void ShowSuccess(string message)
        {
            SuccessText.Text = message;
            SuccessBorder.Visibility = Visibility.Visible;
            HideError();
        }

        /// <summary>
        /// 隐藏成功消息
        /// </summary>
        private void HideSuccess()
        {
            SuccessBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 设置加载状态
        /// </summary>
        private void SetLoading(bool isLoading, string text = null)
        {
            // A null text keeps the previous loading label, so SetLoading(false) leaves the text
            // untouched.
            LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            if (text != null)
                LoadingText.Text = text;
            RegisterButton.IsEnabled = !isLoading;
        }

        /// <summary>
        /// TextBox 键盘事件（Enter 跳转到下一个输入框）
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The chain runs email → first name → last name → account name → password.
                // PasswordBox_KeyDown and ConfirmPasswordBox_KeyDown continue it to the confirm
                // box and then to submit.
                if (sender == EmailTextBox)
                    FirstNameTextBox.Focus();
                else if (sender == FirstNameTextBox)
                    LastNameTextBox.Focus();
                else if (sender == LastNameTextBox)
                    AccountNameTextBox.Focus();
                else if (sender == AccountNameTextBox)
                    PasswordBox.Focus();
            }
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                ConfirmPasswordBox.Focus();
        }

        private void ConfirmPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The task is not awaited; PerformRegistrationAsync catches its own exceptions. The
            // button is disabled while loading, and this key path follows the button state, so
            // repeated Enter does not start overlapping registrations.
            if (e.Key == Key.Enter && RegisterButton.IsEnabled)
                PerformRegistrationAsync();
        }

        /// <summary>
        /// 返回登录按钮点击
        /// </summary>
        private void BackToLoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The page does not navigate itself; whoever subscribes to this event handles the
            // switch.
            BackToLoginRequested?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// 将错误码转为本地化友好提示
        /// </summary>
        private static string GetUserFriendlyError(string errorCode, string errorMessage)
        {
            // For three known codes the server message is ignored in favour of fixed localized
            // text. VALIDATION_ERROR and unknown codes prefer the server message. For example,
            // code "X" with a null message yields the Error_RegisterFailed text.
            return errorCode switch
            {
                "EMAIL_EXISTS" => Loc["Error_EmailExists"],
                "INVALID_EMAIL" => Loc["Error_InvalidEmail"],
                "WEAK_PASSWORD" => Loc["Error_WeakPassword"],
                "VALIDATION_ERROR" => errorMessage ?? Loc["Error_ValidationError"],
                _ => errorMessage ?? Loc["Error_RegisterFailed"]
            };
        }
    }
}
