/*
 * Shows freshly issued 2FA backup codes once, one per line, with buttons to copy them and to
 * confirm they were saved. Closing by any route other than the confirm button raises a warning
 * whose text depends on whether the codes are for an administrator, and any answer but Yes keeps
 * the window open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Одноразовый показ свежих резервных кодов 2FA. При закрытии без явного
/// подтверждения сохранения спрашивает, действительно ли закрыть окно.
/// </summary>
public partial class TwoFactorBackupCodesDialog : Window
{
    private readonly bool _forAdministrator;

    public TwoFactorBackupCodesDialog(
        IReadOnlyList<string> codes,
        bool forAdministrator = false)
    {
        // A null list throws before the window is built; an empty list just shows empty text.
        ArgumentNullException.ThrowIfNull(codes);

        // forAdministrator влияет только на текст диалога подтверждения закрытия.
        _forAdministrator = forAdministrator;

        InitializeComponent();
        CodesText.Text = string.Join(Environment.NewLine, codes);
        // Clamping runs once the native window exists, so the dialog is kept within the screen
        // work area.
        SourceInitialized += (_, _) => WindowHelper.ClampToWorkArea(this);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened; the
            // failure is recorded and the dialog stays open.
            Clipboard.SetText(CodesText.Text);
        }
        catch (ExternalException ex)
        {
            // Буфер занят другим приложением — участник скопирует вручную.
            FailureFunnel.Record(ex);
        }
    }

    private void Saved_Click(object sender, RoutedEventArgs e)
    {
        // On a window shown with ShowDialog, setting DialogResult to true closes it and marks the
        // close as confirmed, so OnClosing skips the warning.
        DialogResult = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // DialogResult is not true for the title-bar close or any other close that bypasses
        // Saved_Click.
        if (DialogResult != true)
        {
            var loc = LocalizationService.Instance;
            var result = ThemedMessageDialog.Show(
                loc[_forAdministrator
                    ? "Security_2FABackupCodesCloseAdmin"
                    : "Security_2FABackupCodesCloseParticipant"],
                loc["Security_2FABackupCodesCloseTitle"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                this,
                "User_TwoFactorBackupCodesDialog_CloseConfirm",
                loc["Security_2FABackupCodesCloseConfirm"],
                loc["Security_2FABackupCodesCloseReturn"],
                dangerous: true);
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
        }

        // The base call runs even when the close was cancelled above.
        base.OnClosing(e);
    }
}
