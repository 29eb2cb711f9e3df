using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages;

/// <summary>Asks for the account password before two-factor setup starts; the answer is in <see cref="Password"/>.</summary>
public sealed class Enable2faDialog : Window
{
    private readonly PasswordBox _password;

    public Enable2faDialog()
    {
        var loc = LocalizationService.Instance;
        Title = loc["Security_Enable2faTitle"];
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        DialogWindow.SetIsEnabled(this, true);
        DialogWindow.Apply(this);

        var prompt = new TextBlock { Text = loc["Security_EnterPasswordPrompt"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 16, 20, 8) };
        _password = new PasswordBox { Margin = new Thickness(20, 0, 20, 16) };

        var ok = DialogButtons.Primary(loc["Common_Continue"], isDefault: true);
        // Continue starts disabled, and the handler below enables it only while the box is
        // non-empty, so an empty password cannot be confirmed.
        ok.IsEnabled = false;
        _password.PasswordChanged += (_, _) => ok.IsEnabled = _password.Password.Length > 0;
        // Password is set before DialogResult, so it is already filled in when ShowDialog returns
        // true.
        ok.Click += (_, _) => { Password = _password.Password; DialogResult = true; };
        var cancel = DialogButtons.Secondary(loc["Common_Cancel"], isCancel: true);

        var root = new DockPanel();
        var footer = DialogButtons.Footer(ok, cancel);
        DockPanel.SetDock(footer, Dock.Bottom);
        // The footer is added first because DockPanel's last child fills the remaining space, and
        // that child must be the prompt panel.
        root.Children.Add(footer);
        root.Children.Add(new StackPanel { Children = { prompt, _password } });
        Content = root;
        Loaded += (_, _) => _password.Focus();
    }

    /// <summary>The password entered; empty until the dialog is confirmed.</summary>
    public string Password { get; private set; } = string.Empty;
}
