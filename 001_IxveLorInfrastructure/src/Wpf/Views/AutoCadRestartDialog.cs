/*
 * Shows a fixed-width message box, built in code, that names the MSI operation just done and adds
 * a hint about restarting AutoCAD. The constructor fills in the text for Install. A caller that
 * did another operation calls SetOperationType before showing the window to swap the message. The
 * single OK button closes it with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Views;

/// <summary>MSI-операция, после которой AutoCAD нужно перезапустить.</summary>
public enum MsiOperationType
{
    Install,
    Update,
    Uninstall,
    Repair
}

/// <summary>
/// Сообщение после установки, обновления, удаления или восстановления продукта: изменения
/// вступят в силу после перезапуска AutoCAD.
/// </summary>
public sealed class AutoCadRestartDialog : Window
{
    private readonly TextBlock _message;

    /// <summary>
    /// With no owner, the window centres on the screen instead of on an owner.
    /// </summary>
    public AutoCadRestartDialog()
        : this(null)
    {
    }

    public AutoCadRestartDialog(Window? owner)
    {
        var loc = LocalizationService.Instance;
        Title = loc["AutoCadRestart_Title"];
        // CenterOwner only has meaning with an owner, so the presence of an owner decides the
        // startup location.
        WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        if (owner != null)
            Owner = owner;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        DialogWindow.SetIsEnabled(this, true);
        DialogWindow.Apply(this);

        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 16, 20, 8) };
        _message.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        var hint = new TextBlock
        {
            Text = loc["AutoCadRestart_Hint"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(20, 0, 20, 16),
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");

        var ok = DialogButtons.Primary(loc["Common_Ok"], isDefault: true);
        // The same button also answers Esc, so the dialog has no separate cancel button.
        ok.IsCancel = true;
        ok.Click += (_, _) => DialogResult = true;

        var root = new DockPanel();
        var footer = DialogButtons.Footer(ok);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new StackPanel { Children = { _message, hint } });
        Content = root;

        // Gives the message a text even if SetOperationType is never called.
        SetOperationType(MsiOperationType.Install);
    }

    /// <summary>Текст сообщения по сделанной операции.</summary>
    public void SetOperationType(MsiOperationType operation)
    {
        // Install and any value outside the enum both fall back to the installed text.
        _message.Text = LocalizationService.Instance[operation switch
        {
            MsiOperationType.Update => "AutoCadRestart_Updated",
            MsiOperationType.Uninstall => "AutoCadRestart_Uninstalled",
            MsiOperationType.Repair => "AutoCadRestart_Repaired",
            _ => "AutoCadRestart_Installed",
        }];
    }
}
