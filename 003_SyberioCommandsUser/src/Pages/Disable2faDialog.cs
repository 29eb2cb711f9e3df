/*
 * Collects a password and a two-factor code in a dialog built in code and returns them through
 * Password and Code; no service is called here. The caller reads both properties after a true
 * result. The confirm button is enabled only while both fields are filled, with the code checked
 * after trimming.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages;

/// <summary>Asks for the password and a current authenticator (or backup) code before two-factor is turned off.</summary>
public sealed class Disable2faDialog : Window
{
    private readonly PasswordBox _password;
    private readonly TextBox _code;

    public Disable2faDialog()
    {
        var loc = LocalizationService.Instance;
        Title = loc["Security_Disable2faTitle"];
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        DialogWindow.SetIsEnabled(this, true);
        DialogWindow.Apply(this);

        var passwordLabel = new TextBlock { Text = loc["Security_EnterPasswordPrompt"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 16, 20, 4) };
        _password = new PasswordBox { Margin = new Thickness(20, 0, 20, 8) };
        var codeLabel = new TextBlock { Text = loc["Security_Enter2faCodePrompt"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 8, 20, 4) };
        _code = new TextBox { Margin = new Thickness(20, 0, 20, 16) };

        var ok = DialogButtons.Danger(loc["Security_Disable2faAction"]);
        ok.IsDefault = true;
        ok.IsEnabled = false;
        // Shared by both change events. A code of only spaces keeps the button disabled; for
        // example, "  " trims to length 0.
        void Refresh() => ok.IsEnabled = _password.Password.Length > 0 && _code.Text.Trim().Length > 0;
        _password.PasswordChanged += (_, _) => Refresh();
        _code.TextChanged += (_, _) => Refresh();
        // Values are copied only on confirm, so cancelling leaves both properties empty. The code
        // is stored trimmed and the password exactly as typed.
        ok.Click += (_, _) =>
        {
            Password = _password.Password;
            Code = _code.Text.Trim();
            // Setting DialogResult closes the modal dialog with a true result.
            DialogResult = true;
        };
        var cancel = DialogButtons.Secondary(loc["Common_Cancel"], isCancel: true);

        var root = new DockPanel();
        var footer = DialogButtons.Footer(ok, cancel);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new StackPanel { Children = { passwordLabel, _password, codeLabel, _code } });
        Content = root;
        // Focus goes to the password field once the window has loaded.
        Loaded += (_, _) => _password.Focus();
    }

    /// <summary>The password entered; empty until the dialog is confirmed.</summary>
    public string Password { get; private set; } = string.Empty;

    /// <summary>The two-factor code entered; empty until the dialog is confirmed.</summary>
    public string Code { get; private set; } = string.Empty;
}
