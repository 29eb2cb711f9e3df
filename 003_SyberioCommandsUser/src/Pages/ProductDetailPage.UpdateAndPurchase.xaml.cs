/*
 * Runs the product page's install offer, update, uninstall, repair, trial and purchase actions,
 * each gated on the loaded product, its status record and which installer services are present.
 * Install and update share one shape: guards, a Yes/No confirmation, then
 * SetOperationInProgress(true) around the awaited work, with a finally that clears the busy state
 * and restores the button caption. Uninstall follows the same shape, and repair has the guards and
 * the finally but no confirmation. MSI products go through the MSI service and other products
 * through the package installer. Purchases pass an agreement check and a pool coverage
 * confirmation before the payment dialog, and a completed, non-handed-over payment refreshes the
 * page.
 */
using Syberio.Commands.User;
using Syberio.Commands.User.Billing;
using Syberio.Commands.User.Library;
using IxveLor.Contracts;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Controls;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.ViewModels;
using IxveLor.Infrastructure.Wpf.Views;
using IxveLor.Platform.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Page for displaying a single product's full details embedded in the main window content area.
    /// </summary>
    public partial class ProductDetailPage : Page
    {
        /// <summary>
        /// Offers to install the product on this machine when it can be installed here and is not
        /// installed yet. Does nothing when no release is offered.
        /// </summary>
        private async Task OfferInstallationAsync()
        {
            // Each guard in this method returns silently. A missing product, a missing service, an
            // installed product or a missing release means no prompt appears and no error is
            // shown.
            if (_product == null) return;
            // The installer that will act — the MSI service for MSI products, the package installer otherwise.
            if (!IsMsiProduct() && Installer == null) return;
            // An MSI product needs the MSI service itself. Having a package installer does not let
            // it through this guard.
            if (IsMsiProduct() && _msiService == null) return;

            // The refresh is awaited before CanInstallOnThisMachine is consulted, so that check
            // runs after whatever the refresh updates.
            await RefreshTransientRegistrationAsync();
            if (!CanInstallOnThisMachine()) return;

            // Already installed here — nothing to offer.
            if (_productStatus?.IsInstalled == true) return;

            // Only the first listed release is offered. A null or empty release list yields null
            // here and ends the method with no prompt.
            var releaseId = _product.Releases?.FirstOrDefault()?.Id;
            if (releaseId == null) return;

            // Null name or version values become empty strings in the formatted prompt text.
            var confirm = IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                Loc.GetString("Product_InstallConfirm", _product.Name ?? "", _product.LatestVersion ?? ""),
                 Loc["Product_InstallTitle"],
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any result other than Yes cancels before the busy state is set, so there is nothing
            // to undo.
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // This is paired with SetOperationInProgress(false) in finally, so the busy state
                // is cleared even when the install throws.
                SetOperationInProgress(true, Loc["Product_Installing"]);
                // releaseId is a Guid? that the check above proved non-null, so .Value is taken
                // directly.
                await InstallProductCoreAsync(releaseId.Value);
            }
            catch (Exception ex)
            {
                // The exception is recorded with the method name and a source path, and its
                // message is shown in an error dialog. It is not rethrown, so callers see normal
                // completion.
                FailureFunnel.Record(ex, nameof(OfferInstallationAsync), @"Commands\User\Pages\ProductDetailPage.xaml.cs");
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Product_InstallError", ex.Message), Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetOperationInProgress(false);
                // The install button caption is restored to its idle text whatever the outcome,
                // after the busy state is cleared.
                InstallButton.Content = Loc["Common_InstallBtn"];
            }
        }

        /// <summary>
        /// Update handler - updates the installed product to the available release.
        /// </summary>
        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during a running operation, and clicks before the product and its status are
            // loaded, are ignored without a message.
            if (_isOperationInProgress || _product == null || _productStatus == null) return;
            // This first check only requires one of the two services. The check inside the try
            // narrows it to the service that the product's kind needs.
            if (Installer == null && _msiService == null)
            {
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc["Product_InstallServiceUnavailable"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Both the installation being updated and the target release must be known.
            // UpdateTarget dereferences InstallationId with !, so this guard keeps that
            // dereference from throwing.
            if (_productStatus.InstallationId == null || _productStatus.AvailableReleaseId == null)
            {
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc["Product_NoUpdateInfo"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The prompt shows the installed and available versions, each falling back to an empty
            // string when null.
            var confirm = IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                Loc.GetString("Product_UpdateConfirm", _product.Name ?? "", _productStatus.InstalledVersion ?? "", _productStatus.AvailableVersion ?? ""),
                 Loc["Product_UpdateConfirmTitle"],
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // From here on, every exit, including the early return below, passes through
                // finally, which clears the busy state and restores the update caption.
                SetOperationInProgress(true, Loc["Product_Updating"]);
                // MSI products need both the MSI service and the install client, while other
                // products need the package installer. Example: an MSI product with the MSI
                // service but no install client stops here with the unavailable warning.
                if (IsMsiProduct() ? _msiService == null || _installClient == null : Installer == null)
                {
                    IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc["Product_InstallServiceUnavailable"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The runner and its target are built fresh on each click from the page's current
                // services and status. A failed outcome produces no dialog in this method.
                var outcome = await UpdateRunner().RunAsync(UpdateTarget(), false, null);
                if (outcome.Success)
                {
                    // The restart prompt comes before the status reload. If the reload then
                    // throws, the catch below reports it after the prompt has already appeared.
                    if (outcome.NeedsRestart)
                        ShowRestartDialog(IxveLor.Infrastructure.Wpf.Views.MsiOperationType.Update);
                    // The status is reloaded before SetStatusAndActions, so the buttons are
                    // redrawn from the post-update state.
                    await DetermineProductStatusAsync();
                    SetStatusAndActions();
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(Update_Click), @"Commands\User\Pages\ProductDetailPage.xaml.cs");
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Product_UpdateError", ex.Message), Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetOperationInProgress(false);
                UpdateButton.Content = Loc["Common_UpdateBtn"];
            }
        }

        /// <summary>
        /// Builds the update runner for this page's window, installers and refusal handling.
        /// </summary>
        private Syberio.Commands.User.Services.ProductUpdateRunner UpdateRunner() =>
            Syberio.Commands.User.Services.ProductUpdateRunner.ForWindow(
                () => Window.GetWindow(this), Installer, _msiService, _installClient,
                _pendingQueue, _machineId,
                (code, text, title, _, _, retry) => OfferChoiceInsteadOfRefusalAsync(code, text, title, retry));

        /// <summary>
        /// Snapshots the page's product and status into the runner's target. InstallationId, the
        /// status and the product are dereferenced with !, so this must only run after
        /// Update_Click's guards. The name falls back to the slug, and the installed version falls
        /// back to an empty string.
        /// </summary>
        private Syberio.Commands.User.Services.ProductUpdateTarget UpdateTarget() => new()
        {
            InstallationId = _productStatus!.InstallationId!.Value,
            ProductId = _product!.Id,
            ProductName = _product.Name ?? _product.Slug,
            ProductSlug = _product.Slug,
            InstalledVersion = _productStatus.InstalledVersion ?? string.Empty,
            AvailableVersion = _productStatus.AvailableVersion,
            AvailableReleaseId = _productStatus.AvailableReleaseId,
            DistributionType = _productStatus.DistributionType,
            UpgradeCode = _productStatus.UpgradeCode,
            ProductCode = _productStatus.ProductCode,
        };

        /// <summary>
        /// Uninstall handler - removes the product from this machine.
        /// </summary>
        private async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            // These are the same ignore-without-message guards as the update handler.
            if (_isOperationInProgress || _product == null || _productStatus == null) return;
            if (Installer == null && _msiService == null)
            {
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                    Loc["Product_InstallServiceUnavailable"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Without an InstallationId there is no server-side uninstall; a package detected
            // locally can still be removed from this machine only.
            bool localOnly = _productStatus.InstallationId == null && !IsMsiProduct()
                && Installer != null && CheckInstalledLocally();
            // Example: with no InstallationId, a package product, an installer present and a local
            // detection, localOnly is true and the method continues. The same case for an MSI
            // product gives localOnly false and stops with the not-installed warning.
            if (_productStatus.InstallationId == null && !localOnly)
            {
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                    Loc["Product_NotInstalled"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                Loc.GetString("Product_UninstallConfirm", _product.Name),
                 Loc["Product_UninstallConfirmTitle"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // The busy state is set without a caption, and the uninstall button text is set
                // separately, then restored in finally.
                SetOperationInProgress(true);
                UninstallButton.Content = Loc["Product_Uninstalling"];

                // localOnly can only be true for non-MSI products, so an MSI product with the MSI
                // service always takes this branch. An MSI product without the MSI service falls
                // through to the package installer when one is present.
                if (IsMsiProduct() && _msiService != null && !localOnly)
                    await UninstallMsiAsync();
                else if (Installer != null)
                {
                    // The local-only call takes no installation id and works on this machine only.
                    // In the other call, InstallationId is non-null because localOnly is false and
                    // the guard above stopped the null case.
                    var result = localOnly
                        ? await InstallerOperations.UninstallLocalOnlyAsync(
                            Installer,
                            Window.GetWindow(this),
                            _product.Name ?? string.Empty,
                            _product.Id,
                            _product.Slug,
                            _productStatus.UpgradeCode)
                        : await InstallerOperations.UninstallAsync(
                            Installer,
                            Window.GetWindow(this),
                            _product.Name ?? string.Empty,
                            _product.Id,
                            _productStatus.InstallationId!.Value,
                            _product.Slug,
                            _productStatus.UpgradeCode);
                    if (result.IsSuccess)
                    {
                        // The success text depends on the path. Local-only removal names just the
                        // product, while a full uninstall builds its message from the reported
                        // install path and any other copies.
                        IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                            localOnly
                                ? Loc.GetString("Product_UninstallLocalOnlySuccess", _product.Name ?? string.Empty)
                                : Library.LibraryActions.RemovalMessage(
                                    _product.Name ?? string.Empty,
                                    result.Data?.InstallPath ?? string.Empty,
                                    result.Data?.OtherCopies),
                            Loc["Product_UninstallCompleteTitle"],
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        // The in-memory status is cleared directly before repainting; no reload
                        // from the server happens in this method.
                        _productStatus.IsInstalled = false;
                        _productStatus.InstallationId = null;
                        _productStatus.InstalledVersion = null;
                        // Drop this machine's session install confirmation before the status refresh
                        // below, so a still-warm entry does not report the removed package as installed.
                        SessionLocalInstallCache.Forget(_product.Id);
                        SetStatusAndActions();
                    }
                    else if (InstallFailure.IsUserCancellation(result.ErrorCode))
                        IxveLor.Infrastructure.Wpf.Helpers.PageHelpers.ShowOperationCancelled("Product_UninstallCancelledByUser");
                    else
                        IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Product_UninstallFailed", result.ErrorMessage ?? ""), Loc["Product_UninstallErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // This branch is reached only when the package installer is missing and the
                    // product is not MSI. Example: a non-MSI product when only the MSI service is
                    // present.
                    IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc["Product_InstallServiceUnavailable"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(Uninstall_Click), @"Commands\User\Pages\ProductDetailPage.xaml.cs");
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Product_UninstallError", ex.Message), Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetOperationInProgress(false);
                UninstallButton.Content = Loc["Common_UninstallBtn"];
            }
        }

        /// <summary>
        /// Repair handler - repairs MSI products.
        /// </summary>
        private async void Repair_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress || _product == null || _productStatus == null) return;

            // Repair applies only to MSI products with the MSI service available. Other cases
            // return silently, and no confirmation is asked before repairing.
            if (!IsMsiProduct() || _msiService == null)
                return;

            try
            {
                SetOperationInProgress(true);
                RepairButton.Content = Loc["Product_Repairing"];
                await RepairMsiAsync();
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(Repair_Click), @"Commands\User\Pages\ProductDetailPage.xaml.cs");
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Product_RepairFailedFmt", ex.Message), Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetOperationInProgress(false);
                // The repair caption is restored after the busy state clears, on success and
                // failure alike.
                RepairButton.Content = Loc["Product_Repair"];
            }
        }

        #region Buy Plan Flow

        /// <summary>
        /// Buy path for a plan: offers the plan's trial first when the product allows one, then
        /// checks the product agreement and pool coverage and opens the payment dialog with the
        /// purchasable plans, the picked one preselected.
        /// </summary>
        private async Task ExecutePurchaseAsync(PlanOption plan, bool showTrialDialog = true)
        {
            if (_isOperationInProgress || _product == null)
                return;

            // The payment service is only probed for presence here. The dialog below is opened
            // through PaymentDialog, not through the returned instance.
            if (AppBootstrapper.TryGetService<IPaymentFlowService>() == null)
            {
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc["Product_PaymentServiceUnavailable"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A null status counts as no trial available, because only an explicit true enables
            // the trial offer.
            bool trialUnavailable = _productStatus?.CanStartTrial != true;
            // Example: a plan with 14 trial days, showTrialDialog true and CanStartTrial true
            // shows the three-way prompt. TrialDays of 0, or a false or null CanStartTrial, skips
            // straight to the purchase path.
            if (showTrialDialog && plan.TrialDays > 0 && !trialUnavailable)
            {
                var answer = IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                    string.Format(Loc["Purchase_TrialOrBuyMessage"], plan.Name, plan.TrialDays),
                    Loc["Purchase_TrialOrBuyTitle"],
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel)
                    return;
                // Yes starts the trial and ends the buy flow, while No falls through to purchase.
                // The trial branch returns before this method ever marks the page busy.
                if (answer == MessageBoxResult.Yes)
                {
                    await StartTrialCoreAsync(false);
                    return;
                }
            }

            SetOperationInProgress(true);
            try
            {
                // Declining the agreement or the coverage warning returns through finally, which
                // clears the busy state without showing a message.
                if (!await IxveLor.Infrastructure.Wpf.ProductAgreementEntry.EnsureAsync(
                        Window.GetWindow(this), _product.Id, OfferedReleaseId()))
                    return;   // not accepted
                if (!await IxveLor.Infrastructure.Wpf.PoolCoverageWarning.ConfirmPurchaseAsync(
                        Window.GetWindow(this), _product.Id, plan.PlanTier))
                    return;

                // Preselected is the choice whose plan id matches the clicked plan. It is null
                // when that plan is not among the purchasable choices.
                var choices = PurchaseChoices();
                var outcome = PaymentDialog.ShowFrom(this,
                    new PaymentWindowRequest
                {
                    Title = _product.Name,
                    OrderType = ResolveOrderType(plan),
                    Choices = choices,
                    Preselected = choices.FirstOrDefault(choice => choice.Spec.PlanId == plan.PlanId),
                    PurchasedPlanId = plan.PlanId,
                    CoverageAskedPlanId = plan.PlanId,
                });
                // The page refresh, if any, happens while the page is still marked busy, because
                // the finally runs after this await.
                await AfterPaymentDialogAsync(outcome);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(ExecutePurchaseAsync), @"Commands\User\Pages\ProductDetailPage.xaml.cs");
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Common_GenericError", ex.Message),
                    Loc["Product_PurchaseErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetOperationInProgress(false);
            }
        }

        /// <summary>
        /// Maintenance buy button: runs the maintenance purchase for the plan bound to the button.
        /// </summary>
        private async void BuyMaintenance_Click(object sender, RoutedEventArgs e)
        {
            // The plan comes from the button's Tag. A sender that is not a Button, or a Tag of
            // another type, is ignored.
            if (sender is not Button btn || btn.Tag is not PlanOption plan)
                return;

            try
            {
                // ExecuteMaintenancePurchaseAsync has no catch of its own, so its exceptions are
                // recorded and shown here.
                await ExecuteMaintenancePurchaseAsync(plan);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(BuyMaintenance_Click), @"Commands\User\Pages\ProductDetailPage.xaml.cs");
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Common_GenericError", ex.Message),
                    Loc["Product_PurchaseErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maintenance is how a *perpetual* licence renews its updates for another year. It's offered
        /// only where that applies: the user has exactly one Active perpetual licence here, and this is
        /// it. Otherwise the user is told why, and no payment dialog opens.
        /// </summary>
        private async Task ExecuteMaintenancePurchaseAsync(PlanOption plan)
        {
            if (_isOperationInProgress || _product == null)
                return;
            // Both the license list and the shown license must be loaded. Otherwise the method
            // returns without any message.
            if (_productLicenses == null || _userLicense == null)
                return;
            // Any decision other than Named shows an information dialog and stops before the busy
            // state is set.
            var decision = ClassifyMaintenancePurchase(_productLicenses, _userLicense);
            if (decision != MaintenancePurchaseDecision.Named)
            {
                if (decision == MaintenancePurchaseDecision.NoCandidate)
                    IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc["Product_MaintenanceNoCandidateText"],
                        Loc["Product_MaintenanceNoCandidateTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc["Product_MaintenanceSeveralLicensesText"],
                        Loc["Product_MaintenanceSeveralLicensesTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetOperationInProgress(true);
            try
            {
                if (!await IxveLor.Infrastructure.Wpf.ProductAgreementEntry.EnsureAsync(
                        Window.GetWindow(this), _product.Id, OfferedReleaseId()))
                    return;   // not accepted
                if (!await IxveLor.Infrastructure.Wpf.PoolCoverageWarning.ConfirmPurchaseAsync(
                        Window.GetWindow(this), _product.Id, plan.PlanTier))
                    return;

                // The draft fixes a yearly Maintenance order tied to the shown license id. The
                // plan supplies only its id and currency.
                var draft = new PaymentOrderSpec
                {
                    ProductId = _product.Id,
                    PlanId = plan.PlanId,
                    LicenseId = _userLicense!.LicenseId,
                    Type = "Maintenance",
                    SubscriptionPeriod = "Yearly",
                    Currency = plan.Currency,
                };
                // Unlike the plan purchase, this dialog receives one draft order and no list of
                // choices.
                var outcome = PaymentDialog.ShowFrom(this,
                    new PaymentWindowRequest
                {
                    Title = _product.Name,
                    Subtitle = string.Format(Loc["Payment_SubtitleMaintenanceFmt"], plan.Name),
                    OrderType = "Maintenance",
                    DraftOrder = draft,
                });
                await AfterPaymentDialogAsync(outcome);
            }
            finally
            {
                SetOperationInProgress(false);
            }
        }

        /// <summary>Maintenance applies only to a perpetual licence the user is actually holding and
        /// hasn't let lapse.</summary>
        private static bool IsRenewalCandidate(UserLicenseDto license)
            => string.Equals(license.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase)
               && string.Equals(license.Status, "Active", StringComparison.OrdinalIgnoreCase)
               && !license.IsExpired;

        /// <returns>Why a Maintenance purchase could not begin (locally classified), or
        /// <c>Named</c> when it can: exactly one renewal candidate and it is the shown license.</returns>
        private static MaintenancePurchaseDecision ClassifyMaintenancePurchase(
            IReadOnlyList<UserLicenseDto> licenses, UserLicenseDto shown)
        {
            // Counts every renewal candidate while keeping the first one seen. Example: licences
            // [A perpetual active, B subscription active] with A shown give one candidate equal to
            // the shown licence, so the result is Named. Adding an active perpetual C gives two
            // candidates and NotNamedFromThisPage even when A is shown. An empty list gives
            // NoCandidate.
            UserLicenseDto? candidate = null;
            var candidates = 0;
            foreach (var license in licenses)
            {
                if (!IsRenewalCandidate(license)) continue;
                candidates++;
                candidate ??= license;
            }

            if (candidates == 0)
                return MaintenancePurchaseDecision.NoCandidate;
            // The match is by LicenseId, so a different object carrying the same id still counts
            // as the shown license.
            return candidates == 1 && candidate!.LicenseId == shown.LicenseId
                ? MaintenancePurchaseDecision.Named
                : MaintenancePurchaseDecision.NotNamedFromThisPage;
        }

        /// <returns>Purchase choices: this product's plans that offer a purchase, ordered by sort order
        /// and then price, each converted to a <see cref="PaymentChoice"/>.</returns>
        private List<PaymentChoice> PurchaseChoices()
            => _allPlans
                .Where(p => PaymentProviderNotice.PlanOffersPurchase(p.BillingModel, IsCurrentPlan(p)))
                .OrderBy(p => p.SortOrder)
                .ThenBy(p => p.DisplayPrice)
                .Select(p => new PaymentChoice(new PaymentOrderSpec
                {
                    ProductId = _product!.Id,
                    PlanId = p.PlanId,
                    Type = ResolveOrderType(p),
                    SubscriptionPeriod = ResolveSubscriptionPeriod(p),
                    Currency = p.Currency,
                }, p.Name, FormatPriceWithPeriod(p), p.Features, p.PlanTier))
                .ToList();

        /// <returns>The release id passed to the product agreement check: the first release in the
        /// product details, or null when there is none.</returns>
        private Guid? OfferedReleaseId() => _product?.Releases?.FirstOrDefault()?.Id;

        /// <summary>
        /// Finish the payment dialog's outcome: when it completed and was not handed over, refresh the page.
        /// </summary>
        private async Task AfterPaymentDialogAsync(PaymentDialogOutcome outcome)
        {
            // A handed-over outcome returns first, so the page is not refreshed even when its
            // result is Completed.
            if (outcome.HandedOver != null) return;
            if (outcome.Result == PaymentResultKind.Completed)
                await RefreshAfterPurchaseAsync();
        }

        /// <summary>
        /// Resolve the order type from the plan's billing model.
        /// Perpetual -> Purchase; Subscription -> Subscription.
        /// </summary>
        private static string ResolveOrderType(PlanOption plan) => plan.BillingModel?.ToLowerInvariant() switch
        {
            "perpetual" => "Purchase",
            "subscription" => "Subscription",
            _ => "Purchase",
        };

        /// <summary>
        /// Resolve the SubscriptionPeriod query parameter for a plan.
        /// Only meaningful when the plan is Subscription; otherwise null is sent.
        /// Respects the user's chosen billing period (Monthly/Yearly toggle).
        /// </summary>
        private string? ResolveSubscriptionPeriod(PlanOption plan)
        {
            // The billing model is lower-cased before comparing. A null model is treated as not a
            // subscription and yields null.
            if (plan.BillingModel?.ToLowerInvariant() != "subscription")
                return null;
            // Example: a subscription plan with the Yearly toggle but no yearly offer gets
            // Monthly. Yearly is sent only when both the toggle and the plan's offer agree.
            return _selectedBillingPeriod == "Yearly" && plan.HasYearlyOffer ? "Yearly" : "Monthly";
        }

        /// <summary>
        /// Starts a trial for the product.
        /// </summary>
        private async void StartTrial_Click(object sender, RoutedEventArgs e)
        {
            // True is passed here, whereas the trial branch of the buy flow passes false.
            await StartTrialCoreAsync(true);
        }

        #endregion
    }
}
