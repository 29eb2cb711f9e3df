/*
 * Starts a product trial from the product page and refreshes the page after a purchase or trial.
 * StartTrialCoreAsync checks its guards, optionally asks for confirmation, ensures the product
 * agreement, reads the machine fingerprint and calls the license client. On success it runs
 * RefreshAfterPurchaseAsync and then OfferInstallationAsync. The refresh clears the license cache
 * locally and over IPC, then re-reads the status and rebuilds the actions. The methods share
 * _product, _licenseClient and the _isOperationInProgress flag toggled by SetOperationInProgress.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.ViewModels;
using System.Windows;
using System.Windows.Controls;
namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Страница деталей продукта.
    /// </summary>
    public partial class ProductDetailPage : Page
    {
        /// <summary>
        /// Every failure is recorded through FailureFunnel and swallowed, so awaiting callers never
        /// see an exception. Each cache step has its own try, so one failing skips neither the
        /// other nor the status reload.
        /// </summary>
        private async Task RefreshAfterPurchaseAsync()
        {
            try
            {
                if (_product?.Id is not null)
                {
                    // Invalidate the license cache before the status is re-read
                    // below. A failure here must not break the UI refresh.
                    try
                    {
                        LicenseCacheInvalidator.InvalidateByProductId(_product.Id);
                    }
                    catch (Exception ex)
                    {
                        FailureFunnel.Record(ex, nameof(RefreshAfterPurchaseAsync));
                    }

                    try
                    {
                        // The using declaration disposes the IPC client when this try block ends,
                        // whether or not the call succeeds.
                        using var ipc = new LicenseIpcClient(null);
                        await ipc.InvalidateCacheByProductIdAsync(_product.Id);
                    }
                    catch (Exception ex)
                    {
                        FailureFunnel.Record(ex, nameof(RefreshAfterPurchaseAsync));
                    }
                }

                // The status must be re-read before SetStatusAndActions, so the buttons reflect
                // the new license or trial state.
                await DetermineProductStatusAsync();
                SetStatusAndActions();
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(RefreshAfterPurchaseAsync));
            }
        }
        #region Trial Activation (Task 7.5)

        /// <summary>
        /// Запускает триал с возможностью выбора показа диалога подтверждения.
        /// </summary>
        private async Task StartTrialCoreAsync(bool showConfirmation)
        {
            // This guard stops re-entry: a second request while an operation runs returns
            // silently.
            if (_isOperationInProgress) return;
            if (_product is null) return;
            if (_licenseClient is null)
            {
                ThemedMessageDialog.Show(Loc["Product_LicenseServiceUnavailable"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Подтверждение перед стартом триала (кроме случая автозапуска после
            // скачивания лицензии: там showConfirmation=false, чтобы не спрашивать дважды).
            if (showConfirmation)
            {
                var productName = _product.Name ?? "";
                // A null TrialDays is shown as 0 in the confirmation text.
                var days = _product.TrialDays ?? 0;
                var confirm = ThemedMessageDialog.Show(
                    Loc.GetString("Product_TrialActivateConfirm", productName, days),
                    Loc["Product_TrialActivateTitle"],
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
            }

            // A declined or failed agreement returns before the busy state is set, so there is
            // nothing to reset.
            if (!await ProductAgreementEntry.EnsureAsync(Window.GetWindow(this), _product.Id, OfferedReleaseId())) return;

            try
            {
                // From here on, the finally block clears the busy state on every exit, including
                // the early return for a missing fingerprint and the success path.
                SetOperationInProgress(true, Loc["Product_TrialActivating"]);

                if (!MachineRegistrar.TryGetFingerprint(out var fingerprint, out var fingerprintError, out var fingerprintAllowsDeferredRetry))
                {
                    // fingerprintAllowsDeferredRetry chooses between a "not identified yet" notice
                    // and a hardware-id error that includes fingerprintError.
                    var message = fingerprintAllowsDeferredRetry
                        ? Loc["Install_MachineNotIdentifiedYet"]
                        : string.Format(Loc["Install_HardwareIdUnavailable"], fingerprintError);
                    ThemedMessageDialog.Show(message, Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var result = await _licenseClient.StartTrialAsync(_product.Id, fingerprint);

                // Success needs both IsSuccess and non-null Data. A success flag with null Data
                // falls through to the error-code handling below.
                if (result.IsSuccess && result.Data is not null)
                {
                    var expiresLocal = SubscriptionDates.MoscowDateTime(result.Data.ExpiresAt, "dd.MM.yyyy HH:mm");
                    ThemedMessageDialog.Show(
                        Loc.GetString("Product_TrialActivated", result.Data.ProductName, expiresLocal, result.Data.DurationDays),
                        Loc["Product_TrialActivatedTitle"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    await RefreshAfterPurchaseAsync();
                    await OfferInstallationAsync();
                    return;
                }

                // The error code is matched exactly with an ordinal comparison.
                // FINGERPRINT_REQUIRED leads to an app-update offer instead of an error dialog.
                if (string.Equals(result.ErrorCode, "FINGERPRINT_REQUIRED", StringComparison.Ordinal))
                    await OfferAppUpdateForTrialAsync();
                else
                    ThemedMessageDialog.Show(Loc.GetString("Product_TrialActivateError", result.ErrorMessage ?? ""), Loc["Common_Error"],
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                // An unexpected exception is recorded first and then shown to the user with its
                // message.
                FailureFunnel.Record(ex, nameof(StartTrialCoreAsync));
                ThemedMessageDialog.Show(Loc.GetString("Common_GenericError", ex.Message), Loc["Product_TrialActivateErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetOperationInProgress(false);
            }
        }

        #endregion

        private enum MaintenancePurchaseDecision
        {
            /// <summary>A compatible Maintenance named item is ready to buy.</summary>
            Named,

            /// <summary>The catalog has no compatible Maintenance candidate.</summary>
            NoCandidate,

            /// <summary>Candidate exists, but this host did not resolve it.</summary>
            NotNamedFromThisPage,
        }
    }
}
