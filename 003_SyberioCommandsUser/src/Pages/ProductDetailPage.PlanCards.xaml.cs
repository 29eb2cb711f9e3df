/*
 * Builds the product page's list of plan cards and routes their trial and buy buttons into the
 * trial, purchase or plan-change flows. GeneratePlanCards clears PlansPanel, orders the plans,
 * asks CreatePlanCard for one bordered card per plan, and then decides whether the payment notice
 * under the list is shown. Each card button carries its PlanOption in Tag, so the click handlers
 * read the plan from the sender rather than from page state. A buy click goes to
 * ChangePlanFromCardAsync when the plan would change an active direct subscription, and to
 * ExecutePurchaseAsync otherwise; a trial click goes to StartTrialCoreAsync. The plan-change path
 * reads shared page fields such as _product, _productLicenses and _isOperationInProgress, and
 * wraps its work in SetOperationInProgress so other operations are blocked while it runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syberio.Commands.User.Billing;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Controls;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Страница деталей продукта.
    /// </summary>
    public partial class ProductDetailPage : Page
    {
        /// <summary>
        /// Генерация карточек тарифов
        /// </summary>
        private void GeneratePlanCards()
        {
            // Clearing first lets the method be called again after licenses or the billing period
            // change; without it, each call would append a second set of cards.
            PlansPanel.Children.Clear();

            // A null _productStatus or a null CanStartTrial both count as "no trial", so every
            // card is then built with trialUsed true and gets no trial button.
            var canStartTrial = _productStatus?.CanStartTrial == true;

            // SortOrder decides the order and DisplayPrice only breaks ties: two plans with
            // SortOrder 1 priced 500 and 300 show the 300 plan first. ToList runs the ordering
            // once, because the list is walked twice below.
            var orderedPlans = _allPlans
                .OrderBy(p => p.SortOrder)
                .ThenBy(p => p.DisplayPrice)
                .ToList();

            foreach (var plan in orderedPlans)
            {
                // The negation turns "can start a trial" into the trialUsed flag that
                // CreatePlanCard expects.
                PlansPanel.Children.Add(CreatePlanCard(plan, !canStartTrial));
            }

            // The notice depends on one flag per plan, computed with the same PlanOffersPurchase
            // test that gates the buy buttons in CreatePlanCard, so the notice matches the buttons
            // actually shown.
            PlansPaymentNotice.Visibility = PaymentProviderNotice.IsShownUnderPlans(
                    orderedPlans.Select(p => PaymentProviderNotice.PlanOffersPurchase(p.BillingModel, IsCurrentPlan(p))))
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Status is compared to "Active" in any letter case, and the &amp;&amp; short-circuit
        /// means Status is read only after the plan ids match.
        /// </summary>
        private bool IsCurrentPlan(PlanOption plan)
            => _userLicense?.PlanId == plan.PlanId &&
               string.Equals(_userLicense.Status, "Active", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Создание карточки тарифа
        /// </summary>
        private Border CreatePlanCard(PlanOption plan, bool trialUsed)
        {
            // "Free" is matched in any letter case; a free plan gets an info badge instead of
            // buttons and the Plan_FreePrice label instead of a formatted price.
            var isFree = string.Equals(plan.BillingModel, "Free", StringComparison.OrdinalIgnoreCase);
            var isCurrentPlan = IsCurrentPlan(plan);

            var cardStack = new StackPanel { Margin = new Thickness(16, 0, 16, 16) };

            // The bottom area holds only one of three things, in priority order: the current-plan
            // badge, the free-plan badge, or the buttons. A free plan that is also current shows
            // only the current badge, and if none of the three apply, cardStack stays empty.
            if (isCurrentPlan)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 8, 12, 8),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
                };
                // SetResourceReference binds the brush by resource key, so the card picks up new
                // colors when the theme resources are swapped while the page is open.
                badge.SetResourceReference(Border.BackgroundProperty, "SuccessBg");
                var badgeText = new TextBlock
                {
                    Text = Loc["Plan_CurrentBadge"],
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center
                };
                badgeText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessGreen");
                badge.Child = badgeText;
                cardStack.Children.Add(badge);
            }
            else if (isFree)
            {
                var infoBadge = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 8, 12, 8),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
                };
                infoBadge.SetResourceReference(Border.BackgroundProperty, "AccentMuted");
                var infoBadgeText = new TextBlock
                {
                    Text = Loc["Plan_FreeNoPurchaseBadge"],
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center
                };
                infoBadgeText.SetResourceReference(TextBlock.ForegroundProperty, "AccentForeground");
                infoBadge.Child = infoBadgeText;
                cardStack.Children.Add(infoBadge);
            }
            else if (PaymentProviderNotice.PlanOffersPurchase(plan.BillingModel, isCurrentPlan))
            {
                // The trial button needs a positive TrialDays and a page that still allows a
                // trial; a null TrialDays makes the comparison false.
                if (plan.TrialDays > 0 && !trialUsed)
                {
                    var trialButton = new Button
                    {
                        Content = new TextBlock
                        {
                            Text = string.Format(Loc["Purchase_TryDaysFree" + PluralForms.Suffix(plan.TrialDays.Value)], plan.TrialDays),
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center
                        },
                        Style = (System.Windows.Style)FindResource("SecondaryButton"),
                        Padding = new Thickness(12, 8, 12, 8),
                        Tag = plan,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    // The plan tier in the AutomationId gives each card's trial button its own id,
                    // so UI automation can target a specific plan.
                    System.Windows.Automation.AutomationProperties.SetAutomationId(trialButton, $"User_ProductDetail_TrialPlanButton_{plan.PlanTier}");
                    // Tag = plan above is what OverlayTrialPlan_Click checks to confirm the sender
                    // is a plan button.
                    trialButton.Click += OverlayTrialPlan_Click;
                    ApplyOfflineGate(trialButton);
                    cardStack.Children.Add(trialButton);
                }

                var purchaseButton = new Button
                {
                    Content = new TextBlock
                    {
                        Text = Loc[PlanPurchaseCaption.KeyFor(plan.BillingModel, plan.PlanId, _productLicenses)],
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center
                    },
                    Style = (System.Windows.Style)FindResource("PrimaryButton"),
                    Padding = new Thickness(12, 10, 12, 10),
                    Tag = plan,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
                };
                System.Windows.Automation.AutomationProperties.SetAutomationId(purchaseButton, $"User_ProductDetail_BuyPlanButton_{plan.PlanTier}");
                purchaseButton.Click += OverlayBuyPlan_Click;
                ApplyOfflineGate(purchaseButton);
                cardStack.Children.Add(purchaseButton);
            }

            // Docking cardStack at the bottom, combined with LastChildFill on planRow, leaves the
            // space above it to leftPanel, which is added last.
            System.Windows.Controls.DockPanel.SetDock(cardStack, System.Windows.Controls.Dock.Bottom);

            var leftPanel = new StackPanel { Margin = new Thickness(12, 10, 12, 8) };

            // The auto-width first column fits the name badge, and the star column takes the
            // remaining width for the right-aligned price.
            var topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var nameBadgeContainer = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // A current plan's card gets the AccentMuted background further down, so its name
            // badge switches to Surface to stand out against it.
            nameBadgeContainer.SetResourceReference(Border.BackgroundProperty, isCurrentPlan ? "Surface" : "AccentMuted");
            var nameText = new TextBlock
            {
                Text = plan.Name,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            nameText.SetResourceReference(TextBlock.ForegroundProperty, isCurrentPlan ? "TextPrimary" : "AccentForeground");
            nameBadgeContainer.Child = nameText;
            Grid.SetColumn(nameBadgeContainer, 0);
            topGrid.Children.Add(nameBadgeContainer);

            var priceStack = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            var priceText = new TextBlock
            {
                Text = isFree ? Loc["Plan_FreePrice"] : FormatPriceWithPeriod(plan),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Right,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            priceText.SetResourceReference(TextBlock.ForegroundProperty, isFree ? "SuccessGreen" : "TextPrimary");
            priceStack.Children.Add(priceText);

            // The per-month line appears only for a Subscription plan with a yearly offer while
            // the Yearly period is selected. It divides YearlyPrice by 12, so a yearly price of
            // 12000 shows 1000 per month.
            if (!isFree && _selectedBillingPeriod == "Yearly" &&
                string.Equals(plan.BillingModel, "Subscription", StringComparison.OrdinalIgnoreCase) &&
                plan.HasYearlyOffer)
            {
                var yearlyPerMonth = new TextBlock
                {
                    Text = $"{PageHelpers.FormatCurrency(plan.YearlyPrice!.Value / 12m)} {Loc["Purchase_PerMonth"]}",
                    FontSize = 11,
                    Margin = new Thickness(0, 2, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                yearlyPerMonth.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
                priceStack.Children.Add(yearlyPerMonth);
            }

            Grid.SetColumn(priceStack, 1);
            topGrid.Children.Add(priceStack);

            leftPanel.Children.Add(topGrid);

            // The maintenance line applies only to Perpetual plans; a null or zero maintenance
            // price hides it.
            if (!isFree && string.Equals(plan.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase))
            {
                if (plan.MaintenanceYearlyPrice != null && plan.MaintenanceYearlyPrice > 0)
                {
                    var mainText = new TextBlock
                    {
                        Text = string.Format(Loc["Plan_MaintenancePriceFmt"], MoneyText.Number(plan.MaintenanceYearlyPrice.Value)),
                        FontSize = 12,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    mainText.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
                    leftPanel.Children.Add(mainText);
                }
            }

            // A card lists up to 6 features when FeaturesOnCardOnly is set and up to 4 otherwise;
            // features beyond that limit are not shown on the card.
            var visibleFeatureCount = plan.FeaturesOnCardOnly ? 6 : 4;

            // A null or empty feature list adds no features block, so no empty top margin is left
            // behind.
            if (plan.Features != null && plan.Features.Count > 0)
            {
                var featuresStack = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

                foreach (var feature in plan.Features.Take(visibleFeatureCount))
                {
                    var featureItem = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };

                    var bullet = new TextBlock
                    {
                        Text = "✓",
                        FontSize = 12,
                        Margin = new Thickness(0, 0, 7, 0)
                    };
                    bullet.SetResourceReference(TextBlock.ForegroundProperty, "SuccessGreen");

                    var featureText = new TextBlock
                    {
                        Text = feature,
                        FontSize = 12.5,
                        TextWrapping = TextWrapping.Wrap
                    };
                    featureText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");

                    featureItem.Children.Add(bullet);
                    featureItem.Children.Add(featureText);
                    featuresStack.Children.Add(featureItem);
                }

                leftPanel.Children.Add(featuresStack);
            }

            if (!string.IsNullOrWhiteSpace(plan.Description))
            {
                var descText = new TextBlock
                {
                    Text = plan.Description,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                descText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                leftPanel.Children.Add(descText);
            }

            // A null Highlights array makes the ?. expression null, and null is not > 0, so the
            // loop is skipped.
            if (plan.Highlights?.Length > 0)
            {
                foreach (var item in plan.Highlights)
                {
                    var highlightText = new TextBlock
                    {
                        Text = $"• {item}",
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 0)
                    };
                    highlightText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
                    leftPanel.Children.Add(highlightText);
                }
            }

            // The add order matters: cardStack is docked to the bottom, and leftPanel, as the last
            // child, fills what remains.
            var planRow = new DockPanel { LastChildFill = true };
            planRow.Children.Add(cardStack);
            planRow.Children.Add(leftPanel);

            var wrapper = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 0, 8),
                Child = planRow
            };
            wrapper.SetResourceReference(Border.BackgroundProperty, "Surface");
            wrapper.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            // Current-plan styling takes precedence, so a recommended plan that is also current
            // gets the accent border and muted background, not the recommended border.
            if (isCurrentPlan)
            {
                wrapper.SetResourceReference(Border.BorderBrushProperty, "Accent");
                wrapper.SetResourceReference(Border.BackgroundProperty, "AccentMuted");
                wrapper.BorderThickness = new Thickness(1);
            }
            else if (plan.IsRecommended)
            {
                wrapper.SetResourceReference(Border.BorderBrushProperty, "AccentForeground");
                wrapper.BorderThickness = new Thickness(1);
            }

            return wrapper;
        }

        /// <summary>
        /// Clicking a paid plan card's buy button — keyed by the card's plan, like the trial button.
        /// </summary>
        private async void OverlayBuyPlan_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from a sender that is not a button carrying a PlanOption in Tag are ignored.
            if (sender is not System.Windows.Controls.Button button || button.Tag is not PlanOption plan)
            {
                return;
            }

            // A plan-changing verb (enterprise -> digital) is its own endpoint, not a "pay and
            // mint a NEW license alongside the old one".
            if (PlanPurchaseCaption.OffersChange(plan.BillingModel, plan.PlanId, _productLicenses) &&
                PlanPurchaseCaption.ActiveDirectSubscription(_productLicenses) is { PlanId: { } subscribedPlanId })
            {
                // The property pattern captures the active subscription's PlanId as the source of
                // the change; if either test fails, the click falls through to an ordinary
                // purchase.
                await ChangePlanFromCardAsync(plan, subscribedPlanId);
                return;
            }

            await ExecutePurchaseAsync(plan);
        }

        /// <summary>
        /// Карточка смены тарифа «Перейти на тариф…» (Enterprise → Digital): диалог согласия,
        /// смена тарифа и, при необходимости, отдельный оффер доплаты.
        /// </summary>
        private async System.Threading.Tasks.Task ChangePlanFromCardAsync(PlanOption plan, Guid subscribedPlanId)
        {
            // Re-entrancy guard: a click while another operation is running does nothing, and a
            // page without a loaded product has nothing to change.
            if (_isOperationInProgress || _product == null)
                return;

            // The product agreement must be accepted before the busy flag is set, so declining it
            // returns without touching the busy state.
            if (!await ProductAgreementEntry.EnsureAsync(Window.GetWindow(this), _product.Id, OfferedReleaseId()))
                return;

            // The owner window and product id are captured in locals, so the pool-coverage
            // callback below uses these values rather than reading page fields later.
            var owner = Window.GetWindow(this);
            var productId = _product.Id;
            // The flag is set just before try, so the finally block clears it on every path after
            // this point.
            SetOperationInProgress(true);

            try
            {
                // The view model gets a callback to ask the user whether to go ahead when pool
                // coverage already applies to the chosen plan tier.
                var vm = new ProductSubscriptionViewModel
                {
                    ConfirmDespitePoolCoverage = (_, planTier) => PoolCoverageWarning.ConfirmPurchaseAsync(owner, productId, planTier),
                };
                // planName starts as the card's name and is replaced by model.PendingPlanName when
                // the confirmation callback runs, so the payment dialog shows the name coming from
                // the flow.
                var planName = plan.Name;

                var result = await ProductPlanChangeFlow.RunAsync(
                    vm,
                    subscribedPlanId,
                    plan.PlanId,
                    model => { planName = model.PendingPlanName; return ConfirmPlanChange(owner, model); });

                // An Offer outcome without a Payment does not match the first case and falls
                // through to default, which shows the "unavailable" message.
                switch (result.Outcome)
                {
                    case ProductPlanChangeOutcome.Offer when result.Payment is { } offer:
                    {
                        // A null result from the payment dialog means nothing was paid, and the
                        // page is left as it is.
                        var paymentOutcome = IxveLor.User.Commands.PoolPaymentDialog.ShowPoolPayment(this, offer, _product.Name, planName);
                        if (paymentOutcome != null)
                        {
                            await AfterPaymentDialogAsync(paymentOutcome);
                        }
                        break;
                    }

                    case ProductPlanChangeOutcome.Applied:
                        NotificationService.Instance.ShowInfo(result.Message ?? Loc["ProductSub_PlanChangeAccepted"], 3000);
                        // The page reloads its data after an applied change, so the cards and the
                        // current-plan badge show the new plan.
                        await RefreshAfterPurchaseAsync();
                        break;

                    case ProductPlanChangeOutcome.Cancelled:
                        break;

                    default:
                        ThemedMessageDialog.Show(
                            result.Message ?? Loc["ProductDetail_ChangePlanUnavailable"],
                            Loc["ProductSub_ChangePlanTitle"], MessageBoxButton.OK, MessageBoxImage.Information, owner);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are recorded first and then shown with their message; the busy flag
                // is still cleared by finally.
                FailureFunnel.Record(ex, nameof(ChangePlanFromCardAsync));
                ThemedMessageDialog.Show(
                    Loc.GetString("Common_GenericError", ex.Message),
                    Loc["ProductSub_ChangePlanTitle"], MessageBoxButton.OK, MessageBoxImage.Error, owner);
            }
            finally
            {
                // The flag is cleared after every outcome, including Cancelled, error dialogs and
                // exceptions.
                SetOperationInProgress(false);
            }
        }

        /// <summary>
        /// Consent card before the plan change: plan, proration and refund note, the consent and
        /// payment disclosure block, and a confirm button. Returns true only on explicit
        /// confirmation; accepting marks personal-data consent given.
        /// </summary>
        private static bool ConfirmPlanChange(Window owner, ProductSubscriptionViewModel model)
        {
            // Blank parts are dropped, so a missing proration or period-end text leaves no empty
            // paragraph; the remaining parts are joined with blank lines.
            var details = new[]
            {
                model.PendingPlanName,
                model.ProrationAmountText,
                model.PeriodEndText,
                Loc["ProductSub_ChangePlanRefundNote"],
            }.Where(part => !string.IsNullOrWhiteSpace(part));

            // The dialog combines the plan details with the consent sentence and policy link. It
            // gets its own automation id and a confirm caption specific to changing plans.
            var dialog = ThemedMessageDialog.BuildConsentDialog(
                string.Join(Environment.NewLine + Environment.NewLine, details),
                Loc["ProductSub_ChangePlanTitle"],
                Loc["Payment_ConsentText"], Loc["Payment_ConsentPolicyLink"], Loc["Payment_ConsentSuffix"],
                "https://vendor.example/privacy",
                owner,
                "User_ProductDetail_ChangePlanConsent",
                Loc["ProductSub_ConfirmChangeBtn"]);

            // A payment information disclosure with its two links is added under the consent block
            // before the dialog is shown.
            dialog.AddDisclosure(
                Loc["Payment_InfoBlockPrefix"], Loc["Payment_InfoBlockDetailsLink"],
                "https://yoomoney.ru/document/informaciya-o-bankovskom-platejnom-agregatore-itgroup",
                Loc["Payment_InfoBlockMiddle"],
                Loc["Payment_InfoBlockYoomoneyLink"], "https://yoomoney.ru/document/politika-konfidencialnosti-ooo-nko-yoomoney",
                Loc["Payment_ConsentSuffix"]);

            // ShowDialog returns bool?; both false and null count as declined.
            var confirmed = dialog.ShowDialog() == true;
            if (confirmed)
            {
                // Consent is set on the view model only after confirmation, so the rest of the
                // plan-change flow sees personal-data consent as given.
                model.ConfirmPersonalDataConsent = () => true;
            }

            return confirmed;
        }

        /// <summary>
        /// Plan card's trial button — keyed by the card's plan, like the buy button.
        /// </summary>
        private async void OverlayTrialPlan_Click(object sender, RoutedEventArgs e)
        {
            // Tag is checked only to confirm the sender is a plan card's button; the plan itself
            // is not passed on, because StartTrialCoreAsync works from page state.
            if (sender is not System.Windows.Controls.Button button || button.Tag is not PlanOption)
            {
                return;
            }

            await StartTrialCoreAsync(showConfirmation: true);
        }
    }
}
