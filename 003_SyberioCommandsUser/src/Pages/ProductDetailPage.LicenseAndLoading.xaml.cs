/*
 * Loads the signed-in user's license and the product's plans, turns the chosen license into a
 * status badge, switches the page between skeleton, error and content views, and drives the
 * install command. The two loaders fill _userLicense, _productLicenses, _allPlans,
 * _purchasablePlans and _plansLoad, and SetLicenseBadge and the rest of the class read those
 * fields afterwards. ShowStoredProductCard fills the same product, status and license fields from
 * a saved snapshot instead, and flags _isStoredCard so the badge's day counts can be anchored at
 * the save time. Install_Click is guarded by _isOperationInProgress, asks for confirmation, then
 * hands off to InstallProductCoreAsync, which picks the MSI or the bundle route. Connectivity
 * events are moved onto the UI thread before offline gates are reapplied.
 */
using IxveLor.Contracts.Plugin.Host;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.ViewModels;
using IxveLor.Infrastructure.Wpf.Views;
using IxveLor.Platform.Security;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Detail page for a single product.
    /// </summary>
    public partial class ProductDetailPage : Page
    {
        /// <summary>
        /// When a client or the product id is missing, or the call fails or throws, both license
        /// fields keep whatever values they already had.
        /// </summary>
        private async Task LoadUserLicenseForProductAsync()
        {
            if (_licenseClient == null || _productId == null)
                return;

            try
            {
                // Fetches every license of the user and filters locally, so one request serves all
                // products.
                var result = await _licenseClient.GetUserLicensesAsync();
                if (result.IsSuccess && result.Data != null)
                {
                    // Ищем пробную лицензию или активную лицензию для этого продукта
                    _productLicenses = result.Data
                        .Where(l => l.ProductId == _productId.Value &&
                                   !string.Equals(l.Status, "Revoked", StringComparison.OrdinalIgnoreCase) &&
                                   !string.Equals(l.Status, "Suspended", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(l => l.IsExpired) // Сначала активные
                        .ThenByDescending(l => l.CreatedAt)
                        .ToList();

                    // The list is ordered with non-expired licenses first (false sorts before
                    // true), then newest CreatedAt first. For example, an expired license created
                    // last week loses to an active one created last year. When nothing matches,
                    // this is null, which SetLicenseBadge treats as the no-license case.
                    _userLicense = _productLicenses.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                // The failure is recorded and swallowed, so page loading carries on without
                // license data.
                FailureFunnel.Record(ex);
            }
        }

        private async Task LoadProductPlansAsync()
        {
            // Both lists are cleared before any early return, so a missing client or a failed call
            // leaves them empty rather than stale. The missing-client return leaves _plansLoad
            // unchanged.
            _allPlans.Clear();
            _purchasablePlans.Clear();

            if (_catalogClient == null || _productId == null)
                return;

            try
            {
                var result = await _catalogClient.GetProductPlansAsync(_productId.Value);
                if (!result.IsSuccess || result.Data == null)
                {
                    // A failed or empty-data response marks the load as failed; the lists stay
                    // empty.
                    _plansLoad = ProductDetailPlansLoad.Failed;
                    return;
                }

                _plansLoad = ProductDetailPlansLoad.Succeeded;
                foreach (var plan in result.Data)
                {
                    // Each server plan is copied into a PlanOption. A null feature list becomes an
                    // empty list so readers can enumerate it without a null check.
                    _allPlans.Add(new PlanOption
                    {
                        PlanId = plan.PlanId,
                        Name = plan.Name,
                        PlanTier = plan.PlanTier,
                        BillingModel = plan.BillingModel,
                        LicenseMode = plan.LicenseMode,
                        MonthlyPrice = plan.MonthlyPrice,
                        YearlyPrice = plan.YearlyPrice,
                        OneTimePrice = plan.OneTimePrice,
                        MaintenanceYearlyPrice = plan.MaintenanceYearlyPrice,
                        Currency = plan.Currency,
                        MaxSeats = plan.MaxSeats,
                        TrialDays = plan.TrialDays,
                        IsRecommended = plan.IsRecommended,
                        SortOrder = plan.SortOrder,
                        Description = plan.Description,
                        Highlights = plan.Highlights,
                        Badge = plan.Badge,
                        Features = plan.Features ?? new List<string>(),
                        FeaturesOnCardOnly = plan.FeaturesOnCardOnly
                    });
                }

                // Plans whose BillingModel is "Free" (any case) are excluded from purchase. The
                // rest are sorted by SortOrder, with DisplayPrice breaking ties: two plans with
                // SortOrder 1 priced 500 and 200 end up with the 200 plan first. This assigns a
                // new list, so the earlier Clear only matters on the paths that return before
                // here.
                _purchasablePlans = _allPlans
                    .Where(p => !string.Equals(p.BillingModel, "Free", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p.SortOrder)
                    .ThenBy(p => p.DisplayPrice)
                    .ToList();
            }
            catch (Exception ex)
            {
                // An exception thrown part-way through the mapping loop can leave _allPlans partly
                // filled while _purchasablePlans stays empty.
                _plansLoad = ProductDetailPlansLoad.Failed;
                FailureFunnel.Record(ex);
            }
        }

        /// <summary>
        /// Everything is collapsed first so each branch only has to show what applies. The branches
        /// are tried in order (no license, expired, active trial, perpetual, subscription with an
        /// end date, plain active), and the first match returns.
        /// </summary>
        private void SetLicenseBadge()
        {
            LicenseBadgePanel.Visibility = Visibility.Collapsed;
            LicenseExpiryText.Visibility = Visibility.Collapsed;
            LicenseTrialBadge.Visibility = Visibility.Collapsed;

            // Нет лицензии или продукта
            if (_userLicense == null)
            {
                // With no license, a trial offer takes precedence over the free label. When
                // neither applies, the badge stays hidden.
                if (ProductDetailBadgeDisplay.OffersTrialBadge(_product?.HasTrial ?? false, _product?.TrialDays ?? 0, _productStatus))
                {
                    var trialDays = _product?.TrialDays ?? 0;
                    // The localization key is built by appending PluralForms.Suffix(trialDays), so
                    // a format string must exist for every suffix that the day count can produce.
                    LicenseStatusText.Text = $"{Loc["License_TrialAvailable"]} • {string.Format(Loc[$"Installed_LicenseTrialDaysFmt{PluralForms.Suffix(trialDays)}"], trialDays)}";
                    LicenseStatusText.SetResourceReference(TextBlock.ForegroundProperty, "AccentForeground");
                    LicenseBadge.SetResourceReference(Border.BackgroundProperty, "AccentMuted");
                    LicenseBadgePanel.Visibility = Visibility.Visible;
                }
                else if (_product?.IsFree == true)
                {
                    LicenseStatusText.Text = Loc["Installed_LicenseFree"];
                    LicenseStatusText.SetResourceReference(TextBlock.ForegroundProperty, "AccentForeground");
                    LicenseBadge.SetResourceReference(Border.BackgroundProperty, "AccentMuted");
                    LicenseBadgePanel.Visibility = Visibility.Visible;
                }
                return;
            }

            // Day counts from the server go stale while the page stays open, so every term is
            // re-derived against the current clock, anchored at the save time of a stored card.
            var license = _userLicense;
            // Live data passes null here, so only a stored card supplies its save time as the
            // anchor for the term calculations.
            var storedAt = _isStoredCard ? _storedCardSavedAtUtc : null;
            var term = LicenseTermView.OfLicense(license.IsExpired, license.DaysRemaining, license.ExpiresAt,
                license.IsTrial, license.TrialExpiresAt, storedAt, DateTime.UtcNow);

            // Expiry is read from the recomputed term rather than from license.IsExpired alone.
            // When ExpiresAt is missing, the date part of the text is left blank.
            if (term.IsExpired)
            {
                LicenseStatusText.Text = string.Format(Loc["License_ExpiredDateFmt"],
                    license.ExpiresAt.HasValue ? SubscriptionDates.MoscowShortDate(license.ExpiresAt.Value) : "");
                LicenseStatusText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorRed");
                LicenseBadge.SetResourceReference(Border.BackgroundProperty, "ErrorBg");
                LicenseBadgePanel.Visibility = Visibility.Visible;
                return;
            }

            // Пробная лицензия
            if (LicenseTermView.StillActive(license.IsTrial, license.TrialExpiresAt, storedAt, DateTime.UtcNow)
                && license.TrialExpiresAt.HasValue)
            {
                // The trial branch needs both a still-active trial and a TrialExpiresAt date to
                // show. An unknown day count shows as 0.
                var daysLeft = LicenseTermView.OwnTermDays(license.TrialDaysRemaining, license.TrialExpiresAt, storedAt, DateTime.UtcNow) ?? 0;
                var daysText = string.Format(
                    Loc[$"License_ExpiryDateDaysFmt{PluralForms.Suffix(daysLeft)}"],
                    SubscriptionDates.MoscowShortDate(license.TrialExpiresAt.Value),
                    daysLeft);

                // Бейдж в header
                LicenseTrialBadgeText.Text = Loc["License_TrialBadge"];
                // The header trial badge is shown in addition to the status text, not instead of
                // it.
                LicenseTrialBadge.Visibility = Visibility.Visible;

                // An empty or "free" plan tier is replaced by the localized trial label; any other
                // tier is shown as the server sent it.
                var labelPlanTier = string.IsNullOrEmpty(license.PlanTier) || string.Equals(license.PlanTier, "free", StringComparison.OrdinalIgnoreCase)
                    ? Loc["Installed_LicenseTrial"]
                    : license.PlanTier;
                LicenseStatusText.Text = $"{labelPlanTier} • {daysText}";
                LicenseStatusText.SetResourceReference(TextBlock.ForegroundProperty, "WarningOrange");
                LicenseBadge.SetResourceReference(Border.BackgroundProperty, "WarningBg");
                LicenseBadgePanel.Visibility = Visibility.Visible;
                return;
            }

            // Бессрочная лицензия (Perpetual)
            if (string.Equals(license.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase))
            {
                // Maintenance days are shown only while maintenance is still active and has an end
                // date; otherwise the plain perpetual label is used. This branch formats the date
                // with a fixed dd.MM.yy pattern on the raw value.
                if (LicenseTermView.StillActive(license.IsMaintenanceActive, license.MaintenanceExpiresAt, storedAt, DateTime.UtcNow)
                    && license.MaintenanceExpiresAt.HasValue)
                {
                    var daysLeft = LicenseTermView.OwnTermDays(license.MaintenanceDaysRemaining, license.MaintenanceExpiresAt, storedAt, DateTime.UtcNow) ?? 0;
                    var daysText = string.Format(
                        Loc[$"License_ExpiryDateDaysFmt{PluralForms.Suffix(daysLeft)}"],
                        license.MaintenanceExpiresAt.Value.ToString("dd.MM.yy"), daysLeft);
                    LicenseStatusText.Text = $"{Loc["License_Maintenance"]} • {daysText}";
                }
                else
                {
                    LicenseStatusText.Text = Loc["License_Perpetual"];
                }

                // Показываем блокировку версии если maintenance истекло
                if (!LicenseTermView.StillActive(license.IsMaintenanceActive, license.MaintenanceExpiresAt, storedAt, DateTime.UtcNow)
                    && !string.IsNullOrEmpty(license.VersionLockedAt))
                {
                    // The version-lock line appears whenever maintenance is no longer active and a
                    // locked version is known, even when no maintenance end date exists.
                    LicenseExpiryText.Text = string.Format(Loc["Product_VersionLockedFmt"], license.VersionLockedAt);
                    LicenseExpiryText.Visibility = Visibility.Visible;
                }
                // Perpetual licenses are always green, whatever the maintenance state.
                LicenseStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessGreen");
                LicenseBadge.SetResourceReference(Border.BackgroundProperty, "SuccessBg");
                LicenseBadgePanel.Visibility = Visibility.Visible;
                return;
            }

            // Подписка
            if (license.ExpiresAt != null)
            {
                // This branch is reached only by a license that is not expired, not in an active
                // trial and not perpetual. Its days come from the recomputed term, with null shown
                // as 0.
                var daysLeft = term.DaysRemaining ?? 0;
                var daysText = string.Format(
                    Loc[$"License_ExpiryDateDaysFmt{PluralForms.Suffix(daysLeft)}"],
                    SubscriptionDates.MoscowShortDate(license.ExpiresAt.Value), daysLeft);
                LicenseStatusText.Text = $"{Loc["License_Subscription"]} • {daysText}";
                LicenseStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessGreen");
                LicenseBadge.SetResourceReference(Border.BackgroundProperty, "SuccessBg");
                LicenseBadgePanel.Visibility = Visibility.Visible;
                return;
            }

            // This is the fallback for a license with no end date and none of the special models
            // above.
            LicenseStatusText.Text = Loc["Installed_LicenseActive"];
            LicenseStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessGreen");
            LicenseBadge.SetResourceReference(Border.BackgroundProperty, "SuccessBg");
            LicenseBadgePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Drives the separate status badge, independent of the license badge; the resource keys
        /// resolve dynamically, so theme changes recolor it.
        /// </summary>
        private void ShowStatusBadge(string text, string foregroundKey, string backgroundKey)
        {
            StatusText.Text = text;
            StatusBadge.SetResourceReference(Border.BackgroundProperty, backgroundKey);
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
            StatusBadge.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Category of this page's product card within the product store.
        /// </summary>
        private string StoredCardView() =>
            $"product-{_productId!.Value:N}";

        /// <summary>
        /// Renders a saved card without contacting the server: it fills the product, status and
        /// license fields, then shows content with a banner giving the save time.
        /// </summary>
        private void ShowStoredProductCard(StoredView<StoredProductCard> stored)
        {
            _product = stored.Value.Product;
            var status = stored.Value.Status;
            if (status != null)
            {
                // The stored status is a past snapshot: drop its installation and update facts.
                status.IsInstalled = false;
                status.InstallationId = null;
                status.InstalledVersion = null;
                status.HasUpdate = false;
                status.AvailableVersion = null;
                status.AvailableReleaseId = null;
            }
            // The sanitized snapshot becomes the page status, so install and update buttons
            // derived from it treat the product as not installed.
            _productStatus = status;
            _userLicense = stored.Value.License;

            // These are set before PopulateProductDetails so anything it renders sees the
            // stored-card flag and the save time.
            _isStoredCard = true;
            _storedCardSavedAtUtc = stored.SavedAt;
            PopulateProductDetails();
            // SavedAt is converted to local time for the banner.
            StoredDataText.Text = string.Format(Loc["Panel_StoredDataFromFmt"], stored.SavedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            StoredDataBanner.Visibility = Visibility.Visible;
            ShowContent();
        }

        private void ShowLoading()
        {
            SkeletonPanel.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            MainContent.Visibility = Visibility.Collapsed;
            StoredDataBanner.Visibility = Visibility.Collapsed;

            var pulse = (Storyboard)FindResource("DetailSkeletonPulse");
            // isControllable must be true here; otherwise the later Stop call in
            // StopSkeletonAnimation would have no effect.
            pulse.Begin(SkeletonPanel, true);
        }

        private void ShowError(string message)
        {
            // ShowError and ShowContent leave StoredDataBanner as it was; only ShowLoading hides
            // it.
            StopSkeletonAnimation();
            SkeletonPanel.Visibility = Visibility.Collapsed;
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
            MainContent.Visibility = Visibility.Collapsed;
        }

        private void ShowContent()
        {
            StopSkeletonAnimation();
            SkeletonPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            MainContent.Visibility = Visibility.Visible;
        }

        private void StopSkeletonAnimation()
        {
            try
            {
                // FindResource throws when the storyboard key is absent. That failure is recorded
                // here so the view switch that called this still completes.
                var pulse = (Storyboard)FindResource("DetailSkeletonPulse");
                pulse.Stop(SkeletonPanel);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
            }
        }

        private static void ApplyOfflineGate(FrameworkElement element)
        {
            OfflineGate.Apply(element);
        }

        /// <summary>
        /// Connectivity events can arrive on any thread.
        /// </summary>
        private void OnConnectivityChanged(object? sender, ConnectivityState state)
        {
            // The dispatcher is shutting down: nothing left to update.
            if (base.Dispatcher.HasShutdownStarted || base.Dispatcher.HasShutdownFinished)
                return;
            // Off the UI thread, the handler re-posts itself through the dispatcher and returns.
            // The second run passes this check and reapplies the gate to every element that
            // FindGated returns.
            if (!base.Dispatcher.CheckAccess())
            {
                base.Dispatcher.BeginInvoke(() => OnConnectivityChanged(sender, state));
                return;
            }
            foreach (var element in OfflineGate.FindGated(this))
            {
                ApplyOfflineGate(element);
            }
        }

        /// <summary>
        /// The flag is what Install_Click checks to reject re-entry. The progress text goes to the
        /// Install button if it is visible, else to the Update button, and is dropped if neither is
        /// visible. Restoring the original text is left to the caller.
        /// </summary>
        private void SetOperationInProgress(bool inProgress, string? buttonText = null)
        {
            _isOperationInProgress = inProgress;

            InstallButton.IsEnabled = !inProgress;
            PlansCard.IsEnabled = !inProgress;
            TrialButton.IsEnabled = !inProgress;
            UpdateButton.IsEnabled = !inProgress;
            UninstallButton.IsEnabled = !inProgress;
            RepairButton.IsEnabled = !inProgress;
            VerifyIntegrityButton.IsEnabled = !inProgress;

            if (buttonText != null)
            {
                if (InstallButton.Visibility == Visibility.Visible)
                {
                    InstallButton.Content = buttonText;
                }
                else if (UpdateButton.Visibility == Visibility.Visible)
                {
                    UpdateButton.Content = buttonText;
                }
            }
        }

        private void BackToCatalog_Click(object sender, RoutedEventArgs e)
        {
            NavigateToCatalog();
        }

        private void DeveloperName_Click(object sender, RoutedEventArgs e)
        {
            // With no loaded product there is no studio to filter by.
            if (_product == null) return;

            var userWindow = Window.GetWindow(this) as UserWindow;
            // If the host window is not a UserWindow, the click does nothing; a null studio name
            // is passed as an empty string.
            userWindow?.NavigateToCatalogWithStudio(_product.StudioId, _product.StudioName ?? string.Empty);
        }

        private void OpenLibrary_Click(object sender, RoutedEventArgs e)
        {
            var userWindow = Window.GetWindow(this) as UserWindow;
            userWindow?.NavigateTo(UserRoute.Installed);
        }

        /// <summary>
        /// The steps run in a fixed order: re-entry guard, service availability, registration
        /// refresh, machine check, release choice, user confirmation, then the install itself.
        /// </summary>
        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress || _product == null) return;

            if (Installer == null && _msiService == null)
            {
                ThemedMessageDialog.Show(Loc["Product_InstallServiceUnavailable"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The registration is refreshed first so that CanInstallOnThisMachine judges current
            // state.
            await RefreshTransientRegistrationAsync();
            if (!CanInstallOnThisMachine()) return;

            // The first listed release is installed; a null or empty release list stops here with
            // a warning.
            var releaseId = _product.Releases?.FirstOrDefault()?.Id;
            if (releaseId == null)
            {
                ThemedMessageDialog.Show(Loc["Product_NoReleasesAvailable"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var message = Loc.GetString("Product_InstallConfirm", _product.Name ?? "", _product.LatestVersion ?? "");
            // Any compatibility warning is appended after a blank line so the user sees it before
            // confirming.
            var compatibilityWarning = BuildCompatibilityWarningLine(_compatibilityVerdicts);
            if (compatibilityWarning != null)
            {
                message = message + "\n\n" + compatibilityWarning;
            }

            if (ThemedMessageDialog.Show(message, Loc["Product_InstallConfirmTitle"], MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // Entering the busy state inside the try guarantees the finally block re-enables
                // the buttons even if installation throws.
                SetOperationInProgress(true, Loc["Product_Installing"]);
                await InstallProductCoreAsync(releaseId.Value);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                ThemedMessageDialog.Show(Loc.GetString("Product_InstallError", ex.Message), Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetOperationInProgress(false);
                // The Install button caption is reset even when the progress text was shown on the
                // Update button.
                InstallButton.Content = Loc["Common_InstallBtn"];
            }
        }

        /// <summary>
        /// The MSI route is used only when the product is MSI-based and the MSI service exists;
        /// otherwise the bundle installer runs if present. An MSI product without the MSI service
        /// therefore goes through the bundle route. _product is non-null here because Install_Click
        /// checked it, and CancellationToken.None means the bundle install cannot be cancelled from
        /// this page.
        /// </summary>
        private async Task InstallProductCoreAsync(Guid releaseId)
        {
            if (IsMsiProduct() && _msiService != null)
            {
                // MSI-based install
                await InstallMsiAsync(releaseId);
            }
            else if (Installer != null)
            {
                // Bundle install
                var result = await InstallerOperations.InstallAsync(
                    Installer,
                    Window.GetWindow(this),
                    _product!.Name ?? string.Empty,
                    _product.Id,
                    releaseId,
                    _machineId,
                    _product.Slug,
                    CancellationToken.None);

                // The release id is passed on together with the result so the follow-up handling
                // knows which release was installed.
                await HandleBundleInstallResult(result, releaseId);
            }
            else
            {
                ThemedMessageDialog.Show(Loc["Product_InstallServiceUnavailable"], Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
