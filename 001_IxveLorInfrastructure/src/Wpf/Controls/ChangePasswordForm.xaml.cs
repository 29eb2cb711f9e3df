/*
 * Supplies the password-change user control, which checks the three password boxes locally before
 * it calls the auth API. Validate runs first and stops at its first failing rule. On failure it
 * shows a warning and focuses the matching box. On success OnSubmit locks the submit button and
 * shows a busy caption. It then calls the API, clears the boxes, logs the session out and raises
 * PasswordChanged. The button and its caption are restored on every exit path. AutomationPrefix
 * sets the automation ids of the four inner controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Notifications;

namespace IxveLor.Infrastructure.Wpf.Controls;

public partial class ChangePasswordForm : System.Windows.Controls.UserControl
{
    public const string DefaultAutomationPrefix = "ChangePassword";

    /// <summary>
    /// Changing the prefix reapplies the ids to the existing controls straight away, so tests can
    /// rename them after construction.
    /// </summary>
    public static readonly DependencyProperty AutomationPrefixProperty =
        DependencyProperty.Register(
            nameof(AutomationPrefix),
            typeof(string),
            typeof(ChangePasswordForm),
            new PropertyMetadata(
                DefaultAutomationPrefix,
                static (d, _) => ((ChangePasswordForm)d).ApplyAutomationIds()));

    public ChangePasswordForm()
    {
        InitializeComponent();
        // The ids are applied once after InitializeComponent has created the named controls,
        // because the default prefix never triggers the change callback.
        ApplyAutomationIds();
    }

    private static LocalizationService Loc => LocalizationService.Instance;

    public string AutomationPrefix
    {
        get => (string)GetValue(AutomationPrefixProperty);
        set => SetValue(AutomationPrefixProperty, value);
    }

    public event EventHandler? PasswordChanged;

    /// <summary>
    /// Pure validation rules.
    /// Returns null when valid, or the failing key and field.
    /// </summary>
    public static (string Key, ChangePasswordField Field)? Validate(string current, string newPassword, string confirm)
    {
        if (string.IsNullOrWhiteSpace(current))
            return ("ChangePassword.Error.CurrentRequired", ChangePasswordField.Current);
        if (string.IsNullOrWhiteSpace(newPassword))
            return ("ChangePassword.Error.NewRequired", ChangePasswordField.New);
        if (newPassword.Length < 8)
            return ("ChangePassword.Error.TooShort", ChangePasswordField.New);
        if (!HasDigitAndSymbol(newPassword))
            return ("ChangePassword.Error.NeedsLetterAndDigit", ChangePasswordField.New);
        if (newPassword != confirm)
            return ("ChangePassword.Error.Mismatch", ChangePasswordField.Confirm);
        if (current == newPassword)
            return ("ChangePassword.Error.SameAsOld", ChangePasswordField.New);
        return null;
    }

    /// <summary>
    /// Returns true only when the string is at least 8 characters long and has at least one
    /// char.IsDigit character and at least one character that is neither a letter nor a digit, such
    /// as "!" or a space.
    /// </summary>
    private static bool HasDigitAndSymbol(string s)
    {
        if (s.Length < 8) return false;
        bool digit = false, symbol = false;
        foreach (var c in s)
        {
            if (char.IsDigit(c)) digit = true;
            if (!char.IsLetterOrDigit(c)) symbol = true;
        }
        return digit && symbol;
    }

    private void ApplyAutomationIds()
    {
        // Skipped while the named parts are not yet created, so a prefix change that arrives
        // before InitializeComponent does not touch null controls.
        if (OldBox is null) return;
        // A blank or whitespace prefix falls back to the default, giving ids such as
        // "ChangePassword_Old".
        var p = string.IsNullOrWhiteSpace(AutomationPrefix) ? DefaultAutomationPrefix : AutomationPrefix;
        AutomationProperties.SetAutomationId(OldBox, $"{p}_Old");
        AutomationProperties.SetAutomationId(NewBox, $"{p}_New");
        AutomationProperties.SetAutomationId(ConfirmBox, $"{p}_Confirm");
        AutomationProperties.SetAutomationId(BtnSubmit, $"{p}_Submit");
    }

    /// <summary>
    /// Any field value other than Current or Confirm focuses the new-password box.
    /// </summary>
    private PasswordBox FieldHost(ChangePasswordField f) => f switch
    {
        ChangePasswordField.Current => OldBox,
        ChangePasswordField.Confirm => ConfirmBox,
        _ => NewBox,
    };

    private async void OnSubmit(object? sender, RoutedEventArgs e)
    {
        var err = Validate(OldBox.Password, NewBox.Password, ConfirmBox.Password);
        // The tuple is deconstructed only when Validate returned a value; a null result skips this
        // block.
        if (err is var (key, field))
        {
            NotificationService.Instance.ShowWarning(Loc[key], 4000);
            FieldHost(field).Focus();
            return;
        }

        try
        {
            BtnSubmit.IsEnabled = false;
            LocalizedCaption.SetTransient(BtnSubmit, System.Windows.Controls.ContentControl.ContentProperty, Loc["ChangePassword.Submitting"]);

            // If no AuthApiClient is registered, an error is shown and the method returns; the
            // finally block still re-enables the button.
            var api = AppBootstrapper.TryGetService<AuthApiClient>();
            if (api is null)
            {
                NotificationService.Instance.ShowError(Loc["ChangePassword.Error.ApiUnavailable"], 5000);
                return;
            }

            var result = await api.ChangePasswordAsync(OldBox.Password, NewBox.Password);
            if (!result.IsSuccess)
            {
                NotificationService.Instance.ShowError(result.ErrorMessage ?? Loc["ChangePassword.Error.Server"], 5000);
                return;
            }

            NotificationService.Instance.ShowSuccess(Loc["ChangePassword.Success"], 3000);
            OldBox.Clear();
            NewBox.Clear();
            ConfirmBox.Clear();
            // Logout is awaited before PasswordChanged is raised, so handlers run after the
            // session has ended. An exception from logout or from a handler reaches the catch
            // block even though the success toast was already shown.
            await SessionExit.LogoutAsync();
            PasswordChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, "wpf-controls:change-password:submit", "Change-password submit failed");
            NotificationService.Instance.ShowError(string.Format(Loc["ChangePassword.Error.Unexpected"], ex.Message), 5000);
        }
        finally
        {
            BtnSubmit.IsEnabled = true;
            // Runs on success, early return and exception alike, so the button never stays
            // disabled with the busy caption.
            LocalizedCaption.Restore(BtnSubmit, ContentControl.ContentProperty, Loc["Cmd.Submit"]);
        }
    }
}
