/*
 * Builds the account deletion dialog in code. The delete button is enabled only while the password
 * box has text, and clicking it sends the password to AuthApiClient.DeleteAccountAsync. On success
 * the dialog sets IsDeleted and closes with a true result. On a failed response or an exception it
 * stays open, shows the message in the error line, and re-enables the button if a password is
 * still entered.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Удаление учётной записи участником (152-ФЗ, ст. 14): предупреждение, пароль для подтверждения,
/// запрос к серверу. <see cref="IsDeleted"/> — сервер учётную запись удалил.
/// </summary>
public sealed class DeleteAccountDialog : Window
{
    private readonly PasswordBox _password;
    private readonly TextBlock _error;
    private readonly Button _delete;

    public DeleteAccountDialog()
    {
        var loc = LocalizationService.Instance;
        Title = loc["Settings_DeleteAccountTitle"];
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        DialogWindow.SetIsEnabled(this, true);
        DialogWindow.Apply(this);

        var warning = new TextBlock { Text = loc["Settings_DeleteAccountWarning"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 16, 20, 8) };
        var prompt = new TextBlock { Text = loc["Security_EnterPasswordPrompt"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 8, 20, 4) };
        _password = new PasswordBox { Margin = new Thickness(20, 0, 20, 8) };
        _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 0, 20, 12), Visibility = Visibility.Collapsed };
        // A resource reference rather than a fixed brush, so the colour follows changes to the
        // ErrorText resource.
        _error.SetResourceReference(TextBlock.ForegroundProperty, "ErrorText");

        _delete = DialogButtons.Danger(loc["Settings_DeleteAccountAction"]);
        // Starts disabled because the password box starts empty.
        _delete.IsEnabled = false;
        _password.PasswordChanged += (_, _) => _delete.IsEnabled = _password.Password.Length > 0;
        _delete.Click += async (_, _) => await DeleteAsync();
        var cancel = DialogButtons.Secondary(loc["Common_Cancel"], isCancel: true);

        var root = new DockPanel();
        var footer = DialogButtons.Footer(_delete, cancel);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new StackPanel { Children = { warning, prompt, _password, _error } });
        Content = root;
        // Focus is requested on Loaded, once the password box is part of the displayed window.
        Loaded += (_, _) => _password.Focus();
    }

    /// <summary>Сервер подтвердил удаление учётной записи.</summary>
    public bool IsDeleted { get; private set; }

    private async Task DeleteAsync()
    {
        var loc = LocalizationService.Instance;
        // Resolved on each click. Without an AuthApiClient the error is shown and the button keeps
        // its current state.
        var auth = AppBootstrapper.TryGetService<AuthApiClient>();
        if (auth is null)
        {
            ShowError(loc["Common_ServiceUnavailable"]);
            return;
        }

        // Disabled for the duration of the request, so a second click cannot send a second
        // deletion while the first is pending.
        _delete.IsEnabled = false;
        try
        {
            var result = await auth.DeleteAccountAsync(_password.Password);
            if (result.IsSuccess)
            {
                IsDeleted = true;
                // Setting DialogResult closes the window, and the return skips re-enabling the
                // button.
                DialogResult = true;
                return;
            }
            // The server's message is preferred; the localized fallback is used when it is null.
            ShowError(result.ErrorMessage ?? loc["Settings_DeleteAccountFailed"]);
        }
        catch (Exception ex)
        {
            // The exception is recorded before its message is shown to the user.
            FailureFunnel.Record(ex);
            ShowError(loc.GetString("Common_GenericError", ex.Message));
        }
        // Re-enabled only if the password box still has text, the same rule PasswordChanged
        // applies.
        _delete.IsEnabled = _password.Password.Length > 0;
    }

    private void ShowError(string message)
    {
        _error.Text = message;
        _error.Visibility = Visibility.Visible;
    }
}
