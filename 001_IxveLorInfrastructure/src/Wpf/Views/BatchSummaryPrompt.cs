using System;
using System.Threading.Tasks;
using System.Windows;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Updates;

namespace IxveLor.Infrastructure.Wpf.Views;

/// <summary>
/// Shared post-install prompt: show the batch summary. When any import was refused because the
/// platform needs an update, offer the update button instead of a plain OK if an update can be
/// offered. Returns true only when the user starts the update.
/// </summary>
public static class BatchSummaryPrompt
{
    /// <summary>
    /// Returns true only when the Yes button (labelled as the update action) is chosen; every
    /// OK-only path and a No answer return false.
    /// </summary>
    public static async Task<bool> ShowAsync(string message, string title, MessageBoxImage icon, bool hasPlatformUpdateRefusals)
    {
        // Without update refusals no probe runs, so the plain summary appears without waiting on
        // the update check.
        if (!hasPlatformUpdateRefusals)
        {
            ThemedMessageDialog.Show(message, title, MessageBoxButton.OK, icon);
            return false;
        }

        var l = LocalizationService.Instance;
        AppUpdateProbe probe = await AppUpdateLauncher.ProbeAsync();
        // The probe result alone decides the button; when it cannot offer one, the note is
        // appended and the dialog stays OK-only.
        if (!InstallRefusalChoice.OffersAppUpdateButton(probe))
        {
            // OK-only fallback when no update button can be offered.
            ThemedMessageDialog.Show(message + "\n\n" + l["update_no_asset"], title, MessageBoxButton.OK, icon);
            return false;
        }

        return ThemedMessageDialog.Show(
            message + "\n\n" + l["app_update_available_detail"],
            title,
            MessageBoxButton.YesNo,
            icon,
            okButtonText: l["update_recipe_now"],
            noButtonText: l["common_cancel"]) == MessageBoxResult.Yes;
    }
}
