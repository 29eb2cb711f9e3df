using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages;

/// <summary>Asks for one line of text (for example the studio name); the answer is in <see cref="ResponseText"/>.</summary>
public sealed class InputDialog : Window
{
    private readonly TextBox _input;

    public InputDialog(string prompt, string title, string defaultText)
    {
        var loc = LocalizationService.Instance;
        Title = title;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        DialogWindow.SetIsEnabled(this, true);
        DialogWindow.Apply(this);

        var text = new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 16, 20, 8) };
        // A null default text gives an empty box.
        _input = new TextBox { Text = defaultText ?? string.Empty, Margin = new Thickness(20, 0, 20, 16) };

        var ok = DialogButtons.Primary(loc["Common_Ok"], isDefault: true);
        // Unlike the password dialog, OK is always enabled, so an empty answer can be confirmed.
        // ResponseText is set before DialogResult so it is ready when ShowDialog returns.
        ok.Click += (_, _) => { ResponseText = _input.Text; DialogResult = true; };
        var cancel = DialogButtons.Secondary(loc["Common_Cancel"], isCancel: true);

        var root = new DockPanel();
        var footer = DialogButtons.Footer(ok, cancel);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new StackPanel { Children = { text, _input } });
        Content = root;
        // Selecting all lets typing replace the default text at once.
        Loaded += (_, _) => { _input.Focus(); _input.SelectAll(); };
    }

    /// <summary>The text entered; empty until the dialog is confirmed.</summary>
    public string ResponseText { get; private set; } = string.Empty;
}
