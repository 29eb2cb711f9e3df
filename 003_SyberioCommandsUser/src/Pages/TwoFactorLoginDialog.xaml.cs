/*
 * Runs the second login step for accounts with two-factor authentication. The user types a code,
 * which is trimmed and sent to the auth service along with the token from the first step and the
 * remember-me flag. On success the returned result is stored in VerifiedResult and the dialog
 * closes with true. On a rejected code or an exception, the error panel shows a message and the
 * dialog stays open for another attempt. SetLoading locks every input while a request is in
 * flight.
 */
using System.Windows;
using System.Windows.Input;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Second step of two-factor login: submit a TOTP code.
/// </summary>
public partial class TwoFactorLoginDialog : Window
{
    private readonly AuthService _authService;
    /// <summary>
    /// Issued by the first login step and passed back unchanged with every code attempt in
    /// VerifyCodeAsync.
    /// </summary>
    private readonly string _twoFactorToken;
    private readonly bool _rememberMe;

    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>
    /// The authenticated result after successful verification.
    /// Available after <see cref="Window.ShowDialog"/> returns true.
    /// </summary>
    public AuthResult? VerifiedResult { get; private set; }

    public TwoFactorLoginDialog(
        AuthService authService,
        string twoFactorToken,
        bool rememberMe)
    {
        ArgumentNullException.ThrowIfNull(authService);
        ArgumentNullException.ThrowIfNull(twoFactorToken);

        _authService = authService;
        _twoFactorToken = twoFactorToken;
        _rememberMe = rememberMe;

        InitializeComponent();

        // Clamping runs at SourceInitialized, once the window handle exists and before the window
        // is shown, so the dialog opens inside the visible work area.
        SourceInitialized += (_, _) => WindowHelper.ClampToWorkArea(this);

        Loaded += (s, e) => CodeTextBox.Focus();
    }

    private void CodeTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var code = CodeTextBox.Text?.Trim() ?? "";
        // Six characters is only a lower bound: a longer trimmed entry also enables the button,
        // and validity is left to the server.
        VerifyButton.IsEnabled = code.Length >= 6;
    }

    private void CodeTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter follows the same gate as the button, so a code shorter than six characters is not
        // submitted from the keyboard.
        if (e.Key == Key.Return && VerifyButton.IsEnabled)
        {
            VerifyCodeAsync();
        }
    }

    private async void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        await VerifyCodeAsync();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private async Task VerifyCodeAsync()
    {
        var code = CodeTextBox.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(code)) return;

        HideError();
        SetLoading(true);

        try
        {
            var result = await _authService.Verify2faLoginAsync(
                _twoFactorToken,
                code,
                _rememberMe);

            if (result.IsSuccess)
            {
                VerifiedResult = result;
                DialogResult = true;
            }
            else
            {
                ShowError(result.ErrorMessage ?? Loc["Auth_2FALoginInvalidCode"]);
                // Selecting the rejected code lets the next typed code replace it directly.
                CodeTextBox.SelectAll();
                CodeTextBox.Focus();
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
        }
        finally
        {
            // This runs on every path, including success, so the controls are unlocked again; on
            // success DialogResult has already closed the dialog.
            SetLoading(false);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorBorder.Visibility = Visibility.Collapsed;
    }

    private void SetLoading(bool isLoading)
    {
        LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        VerifyButton.IsEnabled = !isLoading;
        CancelButton.IsEnabled = !isLoading;
        CodeTextBox.IsEnabled = !isLoading;
    }
}
