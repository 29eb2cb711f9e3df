/*
 * Asks the user to confirm uninstalling a named product in a modal window and returns the choice
 * as a boolean. Show creates the window with the caller as owner and blocks until a button handler
 * sets IsConfirmed and closes it. Closing the window any other way leaves IsConfirmed at its
 * default of false.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Dialogs;

public partial class ConfirmUninstallDialog : Window
{
    private static LocalizationService Loc => LocalizationService.Instance;

    public bool IsConfirmed { get; private set; }

    public ConfirmUninstallDialog(string productName)
    {
        InitializeComponent();

        ProductNameRun.Text = productName;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        Close();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = true;
        Close();
    }

    public static bool Show(Window owner, string productName)
    {
        var dialog = new ConfirmUninstallDialog(productName)
        {
            Owner = owner,
        };

        // The result of ShowDialog is ignored, and the answer is read from IsConfirmed after the
        // window closes.
        dialog.ShowDialog();

        return dialog.IsConfirmed;
    }
}
