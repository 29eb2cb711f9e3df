/*
 * Turns an install refusal into a user choice. ShowAsync probes for an app update only when the
 * offer is AppUpdate, otherwise passes Unknown, and then hands everything to Show. Show picks a
 * themed dialog for the offer kind and maps the pressed button to an InstallRefusalAction.
 * Dismissing a dialog, or passing an offer that is not handled, yields Closed.
 */
using IxveLor.Infrastructure.Installation;
using System.Windows;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Updates;

namespace IxveLor.Infrastructure.Wpf.Views
{
    public static class InstallRefusalPrompt
    {
        /// <summary>
        /// Reads the shared Instance again on each call rather than holding it in a field.
        /// </summary>
        private static LocalizationService L() => LocalizationService.Instance;

        public static async Task<InstallRefusalAction> ShowAsync(
            InstallRefusalOffer offer,
            string refusalText,
            string title,
            int trialDays,
            string? productName = null)
        {
            // The probe is awaited only for AppUpdate offers, because that is the only branch of
            // Show that reads appUpdate.
            var appUpdate = offer == InstallRefusalOffer.AppUpdate
                ? await AppUpdateLauncher.ProbeAsync()
                : AppUpdateProbe.Unknown;

            return Show(offer, refusalText, title, trialDays, productName, appUpdate);
        }

        /// <summary>
        /// Callers that use this overload directly and pass no probe get Unknown, which the
        /// AppUpdate branch still runs through the OffersAppUpdateButton check.
        /// </summary>
        public static InstallRefusalAction Show(
            InstallRefusalOffer offer,
            string refusalText,
            string title,
            int trialDays,
            string? productName = null,
            AppUpdateProbe appUpdate = AppUpdateProbe.Unknown)
        {
            switch (offer)
            {
                case InstallRefusalOffer.Trial:
                    {
                        // Twee keuzes: free trial starten of de plan-pagina openen.
                        var result = ThemedMessageDialog.Show(
                            L().GetString("Church.InstallRefusal.TrialPrompt",
                                           refusalText, trialDays),
                            title,
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Question);
                        // Yes starts the trial, No opens the plans, and Cancel or closing the
                        // window returns Closed; for example, pressing No returns ShowPlans.
                        return result == MessageBoxResult.Yes
                            ? InstallRefusalAction.StartTrial
                            : result == MessageBoxResult.No
                                ? InstallRefusalAction.ShowPlans
                                : InstallRefusalAction.Closed;
                    }

                case InstallRefusalOffer.Plans:
                    {
                        var result = ThemedMessageDialog.Show(
                            L().GetString("Church.InstallRefusal.OpenPlansPrompt", refusalText),
                            title,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        return result == MessageBoxResult.Yes
                            ? InstallRefusalAction.ShowPlans
                            : InstallRefusalAction.Closed;
                    }

                case InstallRefusalOffer.AppUpdate:
                    {
                        // When the probe result does not allow the update button, a warning with
                        // only OK is shown and its result is ignored, so this path always returns
                        // Closed.
                        if (!InstallRefusalChoice.OffersAppUpdateButton(appUpdate))
                        {
                            ThemedMessageDialog.Show(
                                L().GetString("Church.InstallRefusal.UpdateUnavailable", productName ?? string.Empty),
                                L()["Church.Common.Error"],
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            return InstallRefusalAction.Closed;
                        }

                        var prompt = L().GetString("Church.InstallRefusal.UpdateAppPrompt",
                                productName ?? string.Empty);

                        // Uses the common error title instead of the caller's title, the same as
                        // the unavailable message above.
                        var result = ThemedMessageDialog.Show(
                            prompt,
                            L()["Church.Common.Error"],
                            MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        return result == MessageBoxResult.Yes
                            ? InstallRefusalAction.UpdateApp
                            : InstallRefusalAction.Closed;
                    }

                case InstallRefusalOffer.Retry:
                    {
                        // The raw refusal text is shown with no localized wrapper, and the last
                        // two arguments supply the localized try-again and cancel captions for the
                        // Yes and No buttons.
                        var result = ThemedMessageDialog.Show(
                            refusalText,
                            title,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning,
                            null,
                            null,
                            L()["Try_Again"],
                            L()["Common_OkCancel_Cancel"]);
                        return result == MessageBoxResult.Yes
                            ? InstallRefusalAction.Retry
                            : InstallRefusalAction.Closed;
                    }

                // Any other offer value, including an integer cast to an unlisted member, returns
                // Closed without showing a dialog.
                default:
                    return InstallRefusalAction.Closed;
            }
        }
    }
}
