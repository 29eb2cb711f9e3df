/*
 * Builds, in code, a dialog for picking one AppEnvironment value, with a custom address box shown
 * only for Custom. The dialog writes the result into the shared configuration and saves it. The
 * environment read at construction is kept so Save can ask EnvironmentSelection whether the choice
 * is a hand pick. Reset ignores the selection and applies defaults from a fresh AppConfiguration.
 * Both Save and Reset set DialogResult to true, which closes the modal dialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Chooses the API environment (and the custom address) the panel talks to; the choice is
/// written to the shared config.json. <c>true</c> from ShowDialog means the settings changed.
/// </summary>
public sealed class ApiSettingsDialog : Window
{
    /// <summary>
    /// The environment stored when the dialog opened. It is never updated afterwards and is
    /// compared with the selection on save.
    /// </summary>
    private readonly AppEnvironment _atOpen;
    private readonly ComboBox _environments;
    private readonly TextBox _customUrl;

    public ApiSettingsDialog()
    {
        var loc = LocalizationService.Instance;
        var config = ConfigurationManager.Instance.Configuration;
        _atOpen = config.Environment;
        Title = loc["ApiSettings_Title"];
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        DialogWindow.SetIsEnabled(this, true);
        DialogWindow.Apply(this);

        _environments = new ComboBox { Margin = new Thickness(20, 16, 20, 8) };
        // Every enum member is listed, so a new AppEnvironment value becomes selectable here
        // without further changes.
        foreach (var environment in Enum.GetValues<AppEnvironment>())
            _environments.Items.Add(environment);
        _environments.SelectedItem = _atOpen;

        // The stored custom address is prefilled even when another environment is selected. It is
        // written back only when Custom is saved.
        _customUrl = new TextBox { Text = config.ApiBaseUrlCustom, Margin = new Thickness(20, 0, 20, 16) };
        _environments.SelectionChanged += (_, _) => ShowCustomUrl();
        // Called once directly so the box starts with the right visibility, because the initial
        // selection was set before the handler was attached.
        ShowCustomUrl();

        var save = DialogButtons.Primary(loc["Common_Save"], isDefault: true);
        save.Click += (_, _) => Save();
        var reset = DialogButtons.Secondary(loc["ApiSettings_Reset"]);
        reset.Click += (_, _) => Reset();
        var cancel = DialogButtons.Secondary(loc["Common_Cancel"], isCancel: true);

        var root = new DockPanel();
        var footer = DialogButtons.Footer(save, reset, cancel);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new StackPanel { Children = { _environments, _customUrl } });
        Content = root;
    }

    private void ShowCustomUrl()
        => _customUrl.Visibility = _environments.SelectedItem is AppEnvironment.Custom ? Visibility.Visible : Visibility.Collapsed;

    private void Save()
    {
        // With no selection, nothing is saved and the dialog stays open.
        if (_environments.SelectedItem is not AppEnvironment selected)
            return;
        var config = ConfigurationManager.Instance.Configuration;
        if (selected == AppEnvironment.Custom)
            config.ApiBaseUrlCustom = _customUrl.Text.Trim();
        // IsHandPick compares the environment at open with the one chosen, and Apply receives that
        // flag together with the choice.
        EnvironmentSelection.Apply(config, selected, EnvironmentSelection.IsHandPick(_atOpen, selected));
        ConfigurationManager.Instance.Save();
        DialogResult = true;
    }

    private void Reset()
    {
        // A new AppConfiguration supplies the default values that ApplyReset copies into the live
        // configuration. The current selection in the box plays no part.
        EnvironmentSelection.ApplyReset(ConfigurationManager.Instance.Configuration, new AppConfiguration());
        ConfigurationManager.Instance.Save();
        DialogResult = true;
    }
}
