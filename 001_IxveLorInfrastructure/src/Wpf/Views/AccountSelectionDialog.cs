/*
 * Builds a modal account picker in code. The given accounts become list rows whose Tag carries the
 * account: null entries are dropped, and the current account is also dropped unless the caller
 * asks to show it. The Select button is enabled only while a row is selected. Clicking it, or
 * double-clicking a row with the left button, goes through Accept, which stores the tagged account
 * in SelectedAccount and sets DialogResult to true. Cancel leaves SelectedAccount null, so the
 * caller reads it after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Views;

/// <summary>
/// Выбор аккаунта, в котором работать: после входа с несколькими аккаунтами и при смене
/// аккаунта. Текущий аккаунт показывается (отмеченным) только по просьбе вызывающего.
/// </summary>
public sealed class AccountSelectionDialog : Window
{
    /// <summary>
    /// Each row is a ListBoxItem whose Tag holds the UserAccountInfo it shows, and Accept reads the
    /// account back from there.
    /// </summary>
    private readonly ListBox _list;
    /// <summary>
    /// Starts disabled and then follows the list's selection, so Accept is reached from this button
    /// only with a row selected.
    /// </summary>
    private readonly Button _ok;

    public AccountSelectionDialog(UserAccountInfo[] accounts, Guid? currentAccountId = null, bool showCurrentOption = false)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        var loc = LocalizationService.Instance;
        Title = loc["AccountSelection_Title"];
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        DialogWindow.SetIsEnabled(this, true);
        DialogWindow.Apply(this);

        // Example: with accounts A (current) and B and showCurrentOption false, only B is listed.
        // With no currentAccountId, every non-null account is listed.
        var shown = accounts
            .Where(a => a != null && (showCurrentOption || currentAccountId == null || a.AccountId != currentAccountId))
            .ToList();

        _list = new ListBox
        {
            Margin = new Thickness(20, 8, 20, 16),
            MaxHeight = 360,
            BorderThickness = new Thickness(0),
        };
        _list.SetResourceReference(BackgroundProperty, "ThemeDialogBg");
        foreach (var account in shown)
            _list.Items.Add(new ListBoxItem { Content = Row(account, account.AccountId == currentAccountId), Tag = account, Padding = new Thickness(8, 6, 8, 6) });

        var prompt = new TextBlock { Text = loc["AccountSelection_Prompt"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 16, 20, 0) };
        prompt.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");

        _ok = DialogButtons.Primary(loc["AccountSelection_Select"], isDefault: true);
        _ok.IsEnabled = false;
        _ok.Click += (_, _) => Accept();
        var cancel = DialogButtons.Secondary(loc["Common_Cancel"], isCancel: true);

        _list.SelectionChanged += (_, _) => _ok.IsEnabled = _list.SelectedItem != null;
        _list.MouseDoubleClick += (_, e) =>
        {
            // Only a left double-click on a selected row confirms, so a right or middle
            // double-click does nothing.
            if (_list.SelectedItem != null && e.ChangedButton == MouseButton.Left)
                Accept();
        };

        // The footer is added and docked before the body, so the body, as the DockPanel's last
        // child, fills the remaining space.
        var root = new DockPanel();
        var footer = DialogButtons.Footer(_ok, cancel);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new StackPanel { Children = { prompt, _list } });
        Content = root;

        // The current account starts selected when it is listed, otherwise the first one.
        _list.SelectedIndex = Math.Max(0, shown.FindIndex(a => a.AccountId == currentAccountId));
        // Focusing the list once the window is loaded lets the arrow keys move the selection
        // straight away.
        Loaded += (_, _) => _list.Focus();
    }

    /// <summary>Выбранный аккаунт; <c>null</c>, пока выбор не подтверждён.</summary>
    public UserAccountInfo? SelectedAccount { get; private set; }

    private void Accept()
    {
        // Does nothing when no row is selected or the Tag is not an account.
        if ((_list.SelectedItem as ListBoxItem)?.Tag is not UserAccountInfo account)
            return;
        SelectedAccount = account;
        // Setting DialogResult closes the window, which is valid only when the dialog was opened
        // with ShowDialog.
        DialogResult = true;
    }

    private static FrameworkElement Row(UserAccountInfo account, bool isCurrent)
    {
        var loc = LocalizationService.Instance;
        var name = new TextBlock { Text = account.AccountName, FontWeight = FontWeights.SemiBold };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        var kind = account.IsPersonal ? loc["Account_Personal"] : loc["Account_Business"];
        // The detail line is the kind label, then the role, then the current label, all joined by
        // " · ". A blank role drops its part, so a current personal account with no role reads as
        // the personal label followed by the current label.
        var detail = string.IsNullOrWhiteSpace(account.Role) ? kind : kind + " · " + account.Role;
        if (isCurrent)
            detail += " · " + loc["AccountSelection_Current"];
        var sub = new TextBlock { Text = detail, FontSize = 12 };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        return new StackPanel { Children = { name, sub } };
    }
}
