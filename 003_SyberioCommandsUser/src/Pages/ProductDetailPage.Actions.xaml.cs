/*
 * Works out which controls the product detail page's action area shows (install state buttons,
 * status badge, trial button, plan cards, maintenance renewal panel and external-licence notices)
 * from `_product`, `_productStatus` and `_userLicense`. SetStatusAndActions first collapses every
 * control, then branches on the licensing mode: external-only products go to
 * SetExternalModeActions, external-licence products get install buttons and then
 * SetExternalLicenseActions, and the rest get the trial, badge, plan and maintenance logic.
 * GeneratePlanButtons handles an empty plan list and adds the billing-period toggle. The toggle's
 * radio buttons write `_selectedBillingPeriod` and rebuild the cards, and the price helpers read
 * that same field. GeneratePlanButtons collapses PriceText, which SetPriceDisplay makes visible,
 * so whichever of the two runs last decides whether the headline price shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace Syberio.Commands.User.Pages
{
    public partial class ProductDetailPage : Page
    {
        /// <summary>
        /// Rebuilds the whole action area on each call; because every control is reset first,
        /// calling it again after status or licence data changes leaves nothing stale from the
        /// previous state.
        /// </summary>
        private void SetStatusAndActions()
        {
            // With no product loaded nothing is reset, so the controls keep whatever they showed
            // before.
            if (_product == null) return;

            // Начальное состояние кнопок — все выключены; ниже включаются нужные.
            InstallButton.Visibility = Visibility.Collapsed;
            // The plan area is cleared here as well as in GeneratePlanButtons, because
            // GeneratePlanButtons only runs for products with paid tiers or loaded plans;
            // otherwise old cards would survive a switch to a free product.
            PlansPanel.Children.Clear();
            PeriodToggleHost.Content = null;
            PlansLoadErrorText.Visibility = Visibility.Collapsed;
            PlansEmptyText.Visibility = Visibility.Collapsed;
            PlansPaymentNotice.Visibility = Visibility.Collapsed;
            InstalledChipPanel.Visibility = Visibility.Collapsed;
            TrialButton.Visibility = Visibility.Collapsed;
            UpdateButton.Visibility = Visibility.Collapsed;
            UninstallButton.Visibility = Visibility.Collapsed;
            RepairButton.Visibility = Visibility.Collapsed;
            VerifyIntegrityButton.Visibility = Visibility.Collapsed;
            StatusBadge.Visibility = Visibility.Collapsed;
            GoToWebsiteButton.Visibility = Visibility.Collapsed;
            ExternalDownloadButton.Visibility = Visibility.Collapsed;
            ExternalLicensePanel.Visibility = Visibility.Collapsed;
            ExternalWarningPanel.Visibility = Visibility.Collapsed;
            MaintenancePanel.Visibility = Visibility.Collapsed;
            MaintenanceVersionText.Visibility = Visibility.Collapsed;
            // MaintenanceTitleText is restyled to the red/amber states below; restore the default
            // colour here so a stale red never lingers on the renewal/purchase title.
            MaintenanceTitleText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            LicenseExpiryText.Visibility = Visibility.Collapsed;

            // A missing mode defaults to the IxveLor string, so it goes through the same checks
            // below as an explicit IxveLor value.
            var mode = _product.LicensingMode ?? "IxveLor";

            // Внешний режим, без установки
            if (mode == "ExternalOnly")
            {
                // Returning here skips the install check entirely, so external-only products never
                // get install or uninstall buttons and never touch the session install cache.
                SetExternalModeActions();
                return;
            }

            // Check installation status locally first
            var installedLocally = CheckInstalledLocally();
            // The basis combines three inputs: whether the product is MSI-based, the server's
            // installed flag (null when status hasn't loaded), and local detection.
            // InstallStateBasis alone decides whether that counts as installed.
            var basis = InstallStateBasis.From(
                IsMsiProduct(),
                _productStatus?.IsInstalled,
                installedLocally);
            var isInstalled = InstallStateBasis.IsInstalled(basis);

            // The cache follows local detection only, not the combined basis, so a server-only
            // "installed" report neither remembers nor keeps a cache entry.
            if (installedLocally)
            {
                // Backfill the session cache so a later live-registry miss doesn't show Install.
                SessionLocalInstallCache.Remember(_product.Id, CurrentEvidence());
            }
            else
            {
                SessionLocalInstallCache.Forget(_product.Id);
            }

            // Risky actions (uninstall/repair/verify) only on a confident install — the tooltip
            // names the basis.
            if (isInstalled)
            {
                UninstallButton.Visibility = Visibility.Visible;
                // The same basis drives the tooltip on both Uninstall and Install, so the user
                // sees why the page thinks the product is or isn't installed.
                UninstallButton.ToolTip = InstallBasisText(basis);

                // Without a loaded status the update flag is false, so no update button appears.
                var hasUpdate = _productStatus?.HasUpdate ?? false;

                // Installed version chip: lets the user verify at a glance which version is
                // installed on this machine; shown only when known.
                var installedVersion = _productStatus?.InstalledVersion;
                if (!string.IsNullOrWhiteSpace(installedVersion))
                {
                    InstalledChipText.Text = string.Format(Loc["ProductDetail_InstalledChipFmt"], installedVersion);
                    InstalledChipPanel.Visibility = Visibility.Visible;
                }

                // Repair and Verify only apply to MSI-installed products.
                if (IsMsiProduct())
                {
                    RepairButton.Visibility = Visibility.Visible;
                    VerifyIntegrityButton.Visibility = Visibility.Visible;
                }

                // A perpetual licence whose maintenance is no longer active gets no update button;
                // renewal is offered in the maintenance panel below.
                var updateBlockedForMaintenance = _userLicense != null
                    && string.Equals(_userLicense.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase)
                    && !LicenseTermView.StillActive(_userLicense.IsMaintenanceActive,
                        _userLicense.MaintenanceExpiresAt, _isStoredCard ? _storedCardSavedAtUtc : null, DateTime.UtcNow);
                // Only a perpetual licence with inactive maintenance blocks the update.
                // Subscription licences, or no licence at all, still see Update whenever the
                // server reports one. The stored-card save time feeds the activity check only when
                // the data came from a stored card.
                if (hasUpdate && !updateBlockedForMaintenance)
                {
                    UpdateButton.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Install shows whenever the basis is not a confident install, and this includes
                // external-licence products before their own branch returns.
                InstallButton.Visibility = Visibility.Visible;
                InstallButton.Content = Loc["Common_InstallBtn"];
                InstallButton.ToolTip = InstallBasisText(basis);
            }

            // External licence: status badge, site link and activation instructions only.
            if (LicensingModes.IsExternalLicense(mode))
            {
                // Returning after the install buttons are set means external-licence products skip
                // the badges, trial, plan cards and maintenance panel below.
                SetExternalLicenseActions();
                return;
            }

            // IxveLor mode: full trial/free/subscription UI
            var isFreeTier = string.Equals(_productStatus?.PlanTier, "Free", StringComparison.OrdinalIgnoreCase);
            // A Free plan tier counts as no real licence even when the server reports HasLicense,
            // so such users don't get the PRO badge.
            var userHasActualLicense = (_productStatus?.HasLicense ?? false) && !isFreeTier;
            var trialUiState = ResolveTrialUiState();

            // Trial past its local expiry while the backend still reports it as active:
            // treat it as expired.
            if (trialUiState == TrialUiState.Active && _userLicense?.IsTrial == true)
            {
                // Passing true as the active flag leaves the expiry time and stored-card time to
                // decide. This can only downgrade Active to Expired, never the reverse.
                var trialActive = LicenseTermView.StillActive(true, _userLicense.TrialExpiresAt,
                    _isStoredCard ? _storedCardSavedAtUtc : null, DateTime.UtcNow);
                if (!trialActive) trialUiState = TrialUiState.Expired;
            }

            var hasActiveTrialUi = trialUiState == TrialUiState.Active;

            // The trial CTA is shown only when the server says a trial can be started.
            var trialUiAllowed = _product.HasTrial && (_productStatus?.CanStartTrial ?? false);
            // A converted trial means the trial has expired and the user has fallen back to a
            // Free-tier licence; it drives the red "trial expired" badge.
            var hasConvertedTrialUi = isFreeTier
                && trialUiState == TrialUiState.Expired
                && (_productStatus?.HasLicense ?? false);

            // Status badge by product state
            if (_product.IsFree && !_product.HasPaidTier)
            {
                // The badge chain takes the first matching branch only. For example, a free
                // product with no paid tier shows Free even for a user who holds a licence.
                ShowStatusBadge(Loc["Plan_Free"], "SuccessGreen", "SuccessBg");
            }
            else if (userHasActualLicense)
            {
                ShowStatusBadge(Loc["Product_ProBadge"], "PurpleText", "PurpleBg");
            }
            else if (hasActiveTrialUi)
            {
                var remainingDays = _productStatus?.TrialDaysRemaining;
                var trialTermUtc = _userLicense?.IsTrial == true ? _userLicense.TrialExpiresAt : null;
                var storedCheckUtc = _isStoredCard ? _storedCardSavedAtUtc : null;
                // A null day count becomes 0, which drops the suffix entirely. For 5 days the key
                // becomes Product_TrialDaysRemaining plus PluralForms.Suffix(5), formatted with 5.
                var ownDays = LicenseTermView.OwnTermDays(remainingDays, trialTermUtc, storedCheckUtc, DateTime.UtcNow) ?? 0;
                var daysSuffix = ownDays > 0 ? $" {Loc.GetString($"Product_TrialDaysRemaining{PluralForms.Suffix(ownDays)}", ownDays)}" : "";
                ShowStatusBadge($"Trial PRO{daysSuffix}", "InfoBlue", "InfoBg");
            }
            else if (hasConvertedTrialUi)
            {
                ShowStatusBadge(Loc["Product_TrialProExpired"], "ErrorRed", "ErrorBg");
            }
            else if (trialUiAllowed && !userHasActualLicense && !hasActiveTrialUi)
            {
                // A null or zero TrialDays shows the neutral text. The 0 default only matters for
                // building the plural key when days are positive.
                var trialDaysForText = _product.TrialDays ?? 0;
                ShowStatusBadge(
                    _product.TrialDays is > 0
                        ? Loc.GetString($"Product_TrialAvailableDaysFmt{PluralForms.Suffix(trialDaysForText)}", trialDaysForText)
                        : Loc["Product_TrialAvailableNeutral"],
                    "AccentForeground",
                    "AccentMuted");
            }
            else if (_product.HasFreeTier)
            {
                // Reached only when no licence, trial or trial offer applies and the product has a
                // free tier alongside paid ones.
                ShowStatusBadge("Free", "SuccessGreen", "SuccessBg");
            }

            // Trial button whenever the server allows starting a trial.
            if (trialUiAllowed)
            {
                // The trial button does not depend on the badge branch. It appears whenever the
                // server allows a trial, even if a licence badge was chosen above.
                TrialButton.Visibility = Visibility.Visible;
                var restartTrialDays = _product.TrialDays ?? 0;
                TrialButton.Content = _product.TrialDays is > 0
                    ? Loc.GetString($"Product_TryProTrial{PluralForms.Suffix(restartTrialDays)}", restartTrialDays)
                    : Loc["Product_TryFree"];
            }

            // Plan cards for paid products.
            if (_product.HasPaidTier || _allPlans.Count > 0)
            {
                // Plan cards are built when the product has a paid tier or plans are already
                // loaded. Otherwise the plan area stays empty from the reset above.
                GeneratePlanButtons();
            }

            // Maintenance renewal CTA for perpetual owners.
            if (_userLicense != null
                && string.Equals(_userLicense.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase)
                && IsRenewalCandidate(_userLicense))
            {
                // Match against the account-scoped license already kept in _userLicense.
                var matchingPlan = _allPlans.FirstOrDefault(p => _userLicense!.PlanId != null && p.PlanId == _userLicense.PlanId.Value);
                // The plan is matched by the licence's PlanId, so a null PlanId or a plan missing
                // from `_allPlans` means no maintenance panel. Plans without maintenance also get
                // no panel.
                if (matchingPlan?.HasMaintenance == true)
                {
                    var active = LicenseTermView.StillActive(_userLicense.IsMaintenanceActive, _userLicense.MaintenanceExpiresAt,
                        _isStoredCard ? _storedCardSavedAtUtc : null, DateTime.UtcNow);
                    if (active)
                    {
                        // An unknown remaining term becomes int.MaxValue so it never counts as
                        // expiring soon. For example, 45 days opens the renewal panel, while 90
                        // days leaves it hidden.
                        var daysRemaining = LicenseTermView.OwnTermDays(_userLicense.MaintenanceDaysRemaining,
                            _userLicense.MaintenanceExpiresAt, _isStoredCard ? _storedCardSavedAtUtc : null, DateTime.UtcNow) ?? int.MaxValue;
                        if (daysRemaining <= 60)
                        {
                            // Renewal state — maintenance ends within 60 days
                            MaintenanceTitleText.Text = Loc["Product_MaintenanceExpiringTitle"];
                            MaintenanceTitleText.SetResourceReference(TextBlock.ForegroundProperty, "WarningOrange");
                            MaintenanceDescriptionText.Text = string.Format(Loc[$"Product_MaintenanceExpiringDesc{PluralForms.Suffix(daysRemaining)}"], daysRemaining);
                            MaintenanceVersionText.Visibility = Visibility.Collapsed;
                            BuyMaintenanceButton.Content = string.Format(Loc["Product_RenewMaintenanceBtn"],
                                MoneyText.Number(matchingPlan.MaintenanceYearlyPrice.GetValueOrDefault()));
                            // The matched plan is stored on the button so the plan can be read
                            // back from the button later.
                            BuyMaintenanceButton.Tag = matchingPlan;
                            BuyMaintenanceButton.Visibility = Visibility.Visible;
                            MaintenancePanel.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        // Maintenance no longer active: either the installed version is locked
                        // (expired) or no version lock applies yet (grace).
                        if (!string.IsNullOrEmpty(_userLicense.VersionLockedAt))
                        {
                            // Expired state: the installed version stays locked until maintenance
                            // is renewed.
                            MaintenanceTitleText.Text = Loc["Product_MaintenanceExpiredTitle"];
                            // The red set here, and the orange in the renewal branch, are what the
                            // TextPrimary reset at the top clears on the next call.
                            MaintenanceTitleText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorRed");
                            MaintenanceDescriptionText.Text = Loc["Product_MaintenanceExpiredDesc"];
                            MaintenanceVersionText.Text = string.Format(Loc["Product_VersionLockedFmt"], _userLicense.VersionLockedAt);
                            MaintenanceVersionText.Visibility = Visibility.Visible;
                            BuyMaintenanceButton.Content = string.Format(Loc["Product_ResumeMaintenanceBtn"],
                                MoneyText.Number(matchingPlan.MaintenanceYearlyPrice.GetValueOrDefault()));
                        }
                        else
                        {
                            // Grace state: maintenance is offered without a locked version.
                            MaintenanceTitleText.Text = Loc["License_MaintenanceTitle"];
                            MaintenanceTitleText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
                            MaintenanceDescriptionText.Text = Loc["License_MaintenanceExplanation"];
                            MaintenanceVersionText.Visibility = Visibility.Collapsed;
                            BuyMaintenanceButton.Content = string.Format(Loc["Product_BuyMaintenanceBtn"],
                                MoneyText.Number(matchingPlan.MaintenanceYearlyPrice.GetValueOrDefault()));
                        }
                        // These lines are shared by the expired and grace branches, so both show
                        // the button and panel with the same plan attached.
                        BuyMaintenanceButton.Tag = matchingPlan;
                        BuyMaintenanceButton.Visibility = Visibility.Visible;
                        MaintenancePanel.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the same plan controls as SetStatusAndActions, so it can safely be called on its
        /// own to rebuild the plan area.
        /// </summary>
        private void GeneratePlanButtons()
        {
            PlansPanel.Children.Clear();
            PeriodToggleHost.Content = null;
            PlansLoadErrorText.Visibility = Visibility.Collapsed;
            PlansEmptyText.Visibility = Visibility.Collapsed;

            if (_allPlans.Count == 0)
            {
                // The empty-state outcome depends on the plan load state and the free and paid
                // flags. Any outcome other than these two cases leaves both texts hidden and
                // PriceText unchanged.
                switch (ProductDetailPlansDisplay.EmptyPlansState(
                    _plansLoad,
                    _product?.IsFree == true,
                    _product?.HasPaidTier == true))
                {
                    case ProductDetailPlansDisplay.EmptyPlansAction.LoadError:
                        PlansLoadErrorText.Text = Loc["Purchase_PlansLoadError"];
                        PlansLoadErrorText.Visibility = Visibility.Visible;
                        break;
                    case ProductDetailPlansDisplay.EmptyPlansAction.NoPlans:
                        PriceText.Visibility = Visibility.Collapsed;
                        PlansEmptyText.Text = Loc["Subscription_NoPlansAvailable"];
                        PlansEmptyText.Visibility = Visibility.Visible;
                        break;
                }
                return;
            }

            // The price is hidden in catalog mode; each card shows its own price.
            PriceText.Visibility = Visibility.Collapsed;

            // Period toggle shown once: only when at least one plan has both prices.
            PeriodToggleHost.Content = HasPlansWithBothPeriods() ? CreateBillingPeriodToggle() : null;
            // The cards are built after the toggle so they use the current
            // `_selectedBillingPeriod`.
            GeneratePlanCards();
        }

        /// <summary>
        /// The external-licence check comes first, so an external-licence product flagged as free
        /// still shows its external price line. A paid product with no price shows an em dash in
        /// secondary colour.
        /// </summary>
        private void SetPriceDisplay()
        {
            if (_product == null) return;

            PriceText.Visibility = Visibility.Visible;

            if (LicensingModes.IsExternalLicense(_product.LicensingMode))
            {
                PriceText.Text = ExternalLicenseDisplay.PriceLine(_product.ExternalPrice);
                PriceText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            }
            else if (_product.IsFree)
            {
                PriceText.Text = Loc["Product_Free"];
                PriceText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessGreen");
            }
            else if (_product.Price.HasValue)
            {
                PriceText.Text = PageHelpers.FormatCurrency(_product.Price.Value);
                PriceText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            }
            else
            {
                PriceText.Text = "—";
                PriceText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            }
        }

        /// <summary>
        /// Only subscription plans with both a monthly price and a yearly offer count; perpetual
        /// plans never make the toggle appear. It checks `_purchasablePlans`, not `_allPlans`.
        /// </summary>
        private bool HasPlansWithBothPeriods()
        {
            return _purchasablePlans.Any(p =>
                string.Equals(p.BillingModel, "Subscription", StringComparison.OrdinalIgnoreCase)
                && p.MonthlyPrice.HasValue && p.HasYearlyOffer);
        }

        private FrameworkElement CreateBillingPeriodToggle()
        {
            // Pill track with native RadioButton groups (one group name per product) so
            // keyboard/screen-reader semantics stay intact.
            var track = new Border { Style = (Style)FindResource("SegmentTrack") };
            var stack = new StackPanel { Orientation = Orientation.Horizontal };

            // The group name is scoped to the product id ("N" format: 32 hex digits, no hyphens)
            // so radio groups from other product pages don't uncheck each other; with no id the
            // suffix is "none".
            var groupName = "ProductDetailPeriod" + (_productId?.ToString("N") ?? "none");
            // If `_selectedBillingPeriod` is neither "Monthly" nor "Yearly", neither button starts
            // checked.
            var monthlyBtn = new RadioButton
            {
                GroupName = groupName,
                Content = Loc["Plan_MonthlyLabel"],
                IsChecked = _selectedBillingPeriod == "Monthly",
                Style = (Style)FindResource("SegmentSwitch")
            };
            AutomationProperties.SetAutomationId(monthlyBtn, "User_ProductDetail_Period_Monthly");

            // The savings badge shows only the first discounted plan's percentage. With plans
            // saving 15% and 20%, whichever comes first in `_purchasablePlans` is shown.
            var anyDiscountPlan = _purchasablePlans.FirstOrDefault(p => p.HasYearlyDiscount);
            object yearlyContent;
            if (anyDiscountPlan != null)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 0, 4, 0),
                    Margin = new Thickness(5, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.SetResourceReference(Border.BackgroundProperty, "SuccessBg");
                var savingsText = new TextBlock
                {
                    Text = string.Format(Loc["Plan_YearlySavingsFormat"], anyDiscountPlan.YearlySavingsPercent),
                    FontSize = 9.5,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                savingsText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessGreen");
                badge.Child = savingsText;

                var yearlyStack = new StackPanel { Orientation = Orientation.Horizontal };
                yearlyStack.Children.Add(new TextBlock { Text = Loc["Plan_YearlyLabel"], VerticalAlignment = VerticalAlignment.Center });
                yearlyStack.Children.Add(badge);
                yearlyContent = yearlyStack;
            }
            else
            {
                yearlyContent = Loc["Plan_YearlyLabel"];
            }

            var yearlyBtn = new RadioButton
            {
                GroupName = groupName,
                Content = yearlyContent,
                IsChecked = _selectedBillingPeriod == "Yearly",
                Style = (Style)FindResource("SegmentSwitch")
            };
            AutomationProperties.SetAutomationId(yearlyBtn, "User_ProductDetail_Period_Yearly");

            // Checked events raised while `building` is true are ignored, and so are clicks on the
            // already selected period, so only a real switch by the user rebuilds the cards.
            var building = true;
            monthlyBtn.Checked += (_, _) =>
            {
                if (building || _selectedBillingPeriod == "Monthly") return;
                _selectedBillingPeriod = "Monthly";
                // Only the cards are rebuilt; the toggle itself stays in place with its new
                // selection.
                RegeneratePlanUI();
            };
            yearlyBtn.Checked += (_, _) =>
            {
                if (building || _selectedBillingPeriod == "Yearly") return;
                _selectedBillingPeriod = "Yearly";
                RegeneratePlanUI();
            };

            stack.Children.Add(monthlyBtn);
            stack.Children.Add(yearlyBtn);
            track.Child = stack;
            building = false;
            return track;
        }

        /// <summary>
        /// Leaves the toggle, empty-state texts and PriceText untouched and rebuilds only the cards
        /// from the current period.
        /// </summary>
        private void RegeneratePlanUI()
        {
            // Перестраиваем карточки при изменении периода
            GeneratePlanCards();
        }

        /// <summary>
        /// Example: a subscription plan with a monthly price of 9.99 and a yearly offer of 99, with
        /// Yearly selected, yields FormatCurrency(99) followed by the Purchase_PerYear text.
        /// </summary>
        private string FormatPriceWithPeriod(PlanOption plan)
        {
            var displayPrice = GetDisplayPriceForPeriod(plan);
            var periodSuffix = GetPeriodSuffix(plan);
            return PageHelpers.FormatCurrency(displayPrice) + periodSuffix;
        }

        /// <summary>
        /// Non-subscription plans always use DisplayPrice whatever period is selected. The yearly
        /// branch relies on HasYearlyOffer implying that YearlyPrice has a value, since Value is
        /// read without a check.
        /// </summary>
        private decimal GetDisplayPriceForPeriod(PlanOption plan)
        {
            if (!string.Equals(plan.BillingModel, "Subscription", StringComparison.OrdinalIgnoreCase))
                return plan.DisplayPrice;

            if (_selectedBillingPeriod == "Yearly" && plan.HasYearlyOffer)
                return plan.YearlyPrice!.Value;
            if (plan.MonthlyPrice.HasValue)
                return plan.MonthlyPrice.Value;
            return plan.DisplayPrice;
        }

        /// <summary>
        /// Mirrors GetDisplayPriceForPeriod branch for branch. A subscription with no monthly price
        /// is labelled per year whichever period is selected, and non-subscription prices get no
        /// suffix.
        /// </summary>
        private string GetPeriodSuffix(PlanOption plan)
        {
            if (!string.Equals(plan.BillingModel, "Subscription", StringComparison.OrdinalIgnoreCase))
                return "";

            if (_selectedBillingPeriod == "Yearly" && plan.HasYearlyOffer)
                return Loc["Purchase_PerYear"];
            return plan.MonthlyPrice.HasValue ? Loc["Purchase_PerMonth"] : Loc["Purchase_PerYear"];
        }

        /// <summary>
        /// The status badge and licence notice always show. The site button appears only when a
        /// purchase URL exists, and any product-specific instructions are appended after a blank
        /// line.
        /// </summary>
        private void SetExternalLicenseActions()
        {
            if (_product == null) return;

            ShowStatusBadge(ExternalLicenseDisplay.LicenceStatus, "AccentForeground", "AccentMuted");

            if (!string.IsNullOrEmpty(_product.ExternalPurchaseUrl))
            {
                GoToWebsiteButton.Content = Loc["ExternalLicense_BuyOnSite"];
                GoToWebsiteButton.Visibility = Visibility.Visible;
            }

            var instructions = string.IsNullOrWhiteSpace(_product.ExternalLicenseInstructions)
                ? Loc["ExternalLicense_ProductNotice"]
                : Loc["ExternalLicense_ProductNotice"] + Environment.NewLine + Environment.NewLine + _product.ExternalLicenseInstructions;
            ExternalLicenseText.Text = instructions;
            ExternalLicensePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The warning panel always shows. The site and download buttons appear only when their
        /// URLs are non-empty, and the button content is not set here, so it keeps whatever it
        /// already had. Unlike external-licence mode, the licence panel stays hidden when there are
        /// no instructions.
        /// </summary>
        private void SetExternalModeActions()
        {
            if (_product == null) return;

            ExternalWarningPanel.Visibility = Visibility.Visible;

            if (!string.IsNullOrEmpty(_product.ExternalPurchaseUrl))
                GoToWebsiteButton.Visibility = Visibility.Visible;

            if (!string.IsNullOrEmpty(_product.ExternalDownloadUrl))
                ExternalDownloadButton.Visibility = Visibility.Visible;

            // Show activation instructions
            if (!string.IsNullOrEmpty(_product.ExternalLicenseInstructions))
            {
                ExternalLicenseText.Text = _product.ExternalLicenseInstructions;
                ExternalLicensePanel.Visibility = Visibility.Visible;
            }
        }
    }
}
