/*
 * Walks a user through enabling TOTP. On load it calls the begin delegate and shows the returned
 * secret in four-character groups and as a QR code. It then sends the six-digit code the user
 * types to the confirm delegate. The two construction paths differ only in those delegates: the
 * public constructor uses the API client with a password, while ForAdmin uses the auth service
 * with a setup token and also keeps the signed-in result. A successful confirm stores the backup
 * codes, sets IsSetupComplete and closes with true. Failures show an error and keep the dialog
 * open, and a failed begin offers a retry.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// TOTP setup dialog: displays QR code, verifies the first code, then reveals backup codes.
/// </summary>
public partial class TwoFactorSetupDialog : Window
{
    /// <summary>
    /// Set only after begin returns a non-empty secret. Until then Confirm_Click refuses to send a
    /// code and the confirm button stays disabled.
    /// </summary>
    private bool _setupSucceeded;

    private readonly Func<Task<TwoFactorSetupResult>> _begin;
    private readonly Func<string, Task<SetupOutcome>> _confirm;

    private static LocalizationService Loc => LocalizationService.Instance;

    public bool IsSetupComplete { get; private set; }
    public AuthResult? SignedInResult { get; private set; }

    /// <summary>
    /// Freshly minted backup codes delivered on successful confirm. Empty until
    /// the user has completed the verification step.
    /// </summary>
    public IReadOnlyList<string> BackupCodes { get; private set; } = Array.Empty<string>();

    /// <summary>Participant dialog.</summary>
    public TwoFactorSetupDialog(string password)
        : this(
            () => ParticipantBeginAsync(password ?? string.Empty),
            code => ParticipantConfirmAsync(password ?? string.Empty, code))
    {
    }

    private TwoFactorSetupDialog(
        Func<Task<TwoFactorSetupResult>> begin,
        Func<string, Task<SetupOutcome>> confirm)
    {
        _begin = begin;
        _confirm = confirm;

        InitializeComponent();

        // Setup starts on Loaded, so the panels it toggles already exist when the first request
        // begins.
        Loaded += async (_, _) => await Setup2faFromServerAsync();
    }

    /// <summary>
    /// Admin dialog: begins/confirms the setup with the setup token
    /// and, on success, exposes the signed-in result.
    /// </summary>
    public static TwoFactorSetupDialog ForAdmin(
        AuthService authService, string setupToken, bool rememberMe)
    {
        ArgumentNullException.ThrowIfNull(authService);
        ArgumentNullException.ThrowIfNull(setupToken);

        // The confirm lambda reads dialog, so the variable is declared before construction. It is
        // assigned before the factory returns, and the lambda only runs on a later Confirm click,
        // so the null-forgiving access finds the instance.
        TwoFactorSetupDialog? dialog = null;
        dialog = new TwoFactorSetupDialog(
            () => authService.BeginAdminTwoFactorSetupAsync(setupToken),
            async code =>
            {
                var result = await authService.ConfirmAdminTwoFactorSetupAsync(setupToken, code, rememberMe);
                if (result.IsSuccess)
                    dialog!.SignedInResult = result;
                return new SetupOutcome(result.IsSuccess, result.ErrorMessage, result.BackupCodes);
            });
        return dialog;
    }

    private static async Task<TwoFactorSetupResult> ParticipantBeginAsync(string password)
    {
        var client = AppBootstrapper.TryGetService<AuthApiClient>();
        // Without a registered client, both participant paths return a failed result instead of
        // throwing. Setup2faFromServerAsync and Confirm_Click then show it as an ordinary error.
        if (client == null)
            return new TwoFactorSetupResult { IsSuccess = false, ErrorMessage = Loc["Security_2FASetupConnectionError"] };
        return await client.Setup2faAsync(password);
    }

    private static async Task<SetupOutcome> ParticipantConfirmAsync(string password, string code)
    {
        var client = AppBootstrapper.TryGetService<AuthApiClient>();
        if (client == null)
            return new SetupOutcome(false, Loc["Security_2FASetupConnectionError"], null);
        var result = await client.Verify2faAsync(code, password);
        return new SetupOutcome(result.IsSuccess, result.ErrorMessage, result.BackupCodes);
    }

    private async Task Setup2faFromServerAsync()
    {
        SetLoading(true);
        try
        {
            var result = await _begin();

            // A success without a secret is treated as a failure, because both the key text and
            // the QR code need it.
            if (!result.IsSuccess || string.IsNullOrEmpty(result.Secret))
            {
                ShowSetupError(result.ErrorMessage ?? Loc["Security_2FASetupFailed"]);
                return;
            }

            _setupSucceeded = true;

            SecretKeyText.Text = FormatSecretKey(result.Secret);

            // When no otpauth URI is returned, one is built from the secret with 6 digits and a
            // 30-second period, matching the six-digit check on the code box.
            var uri = result.OtpAuthUri
                ?? $"otpauth://totp/IxveLor?secret={result.Secret}&issuer=IxveLor&digits=6&period=30";
            var qrBitmap = QrCodeHelper.GenerateQrBitmap(uri);
            // If no bitmap comes back, the image is left unchanged and the grouped secret text
            // remains the way to enter the key manually.
            if (qrBitmap != null)
                QrCodeImage.Source = qrBitmap;

            SetupContentPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            ShowSetupError(string.Format(Loc["Security_2FASetupFailedFmt"], ex.Message));
        }
        finally
        {
            // SetLoading(false) only hides the spinner; whichever of the content or error panel
            // was made visible above stays visible.
            SetLoading(false);
        }
    }

    private void ShowSetupError(string message)
    {
        SetupContentPanel.Visibility = Visibility.Collapsed;
        SetupErrorPanel.Visibility = Visibility.Visible;
        SetupErrorText.Text = message;
        ConfirmButton.IsEnabled = false;
    }

    private void SetLoading(bool loading)
    {
        LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        if (loading)
        {
            SetupContentPanel.Visibility = Visibility.Collapsed;
            SetupErrorPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void RetrySetup_Click(object sender, RoutedEventArgs e)
    {
        SetupErrorPanel.Visibility = Visibility.Collapsed;
        await Setup2faFromServerAsync();
    }

    /// <summary>
    /// Splits the key into groups of four joined by dashes, with the last group taking the
    /// remainder. For example, the ten-character ABCDEFGHIJ gives (10 + 3) / 4 = 3 groups and
    /// yields ABCD-EFGH-IJ.
    /// </summary>
    private string FormatSecretKey(string key)
    {
        return string.Join("-", Enumerable.Range(0, (key.Length + 3) / 4)
            .Select(i => key.Substring(i * 4, Math.Min(4, key.Length - i * 4))));
    }

    private void VerificationCodeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            // Non-digits are stripped. Assigning Text raises this handler again, but the second
            // pass finds only digits and skips the rewrite. For example, typing 12a with the caret
            // at 3 leaves 12 with the caret moved to 2.
            var digits = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (digits != tb.Text)
            {
                var caret = tb.CaretIndex;
                tb.Text = digits;
                tb.CaretIndex = Math.Min(caret, digits.Length);
            }
        }

        // The six-digit rule here matches the length check in Confirm_Click, so the button only
        // enables for input that Confirm_Click will send.
        ConfirmButton.IsEnabled = _setupSucceeded && VerificationCodeBox.Text.Length == 6;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (!_setupSucceeded)
        {
            NotificationService.Instance.ShowError(Loc["Security_2FASetupFailed"]);
            return;
        }

        var code = VerificationCodeBox.Text;
        if (string.IsNullOrWhiteSpace(code) || code.Length != 6)
        {
            // User input, not a process failure: no funnel record.
            ThemedMessageDialog.Show(Loc["TwoFactor_EnterCode"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            ConfirmButton.IsEnabled = false;
            ConfirmButton.Content = Loc["Common_Verifying"];

            var outcome = await _confirm(code);

            if (!outcome.Ok)
            {
                NotificationService.Instance.ShowError(outcome.Error ?? Loc["Security_2FAVerifyFailed"]);
                return;
            }

            // A success without backup codes keeps an empty list rather than null, so callers can
            // enumerate BackupCodes directly.
            BackupCodes = outcome.BackupCodes ?? Array.Empty<string>();
            IsSetupComplete = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            ThemedMessageDialog.Show(string.Format(Loc["Error_OshibkaPriNastroyke2fanFmt"], ex.Message), Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Recomputes the button state from the current input after a failure; on success the
            // dialog is already closing.
            ConfirmButton.IsEnabled = _setupSucceeded && VerificationCodeBox.Text.Length == 6;
            ConfirmButton.Content = Loc["Common_Confirm"];
        }
    }

    private sealed record SetupOutcome(bool Ok, string? Error, IReadOnlyList<string>? BackupCodes);
}
