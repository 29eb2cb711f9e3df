/*
 * When the DataContext becomes a ProductSubscriptionsViewModel, the constructor fills that view
 * model's confirmation delegates with closures that show themed dialogs and turn the user's answer
 * into a bool. A DataContext of any other type is ignored, and a view model that is replaced keeps
 * the delegates it was given. The payment and personal-data prompts are consent dialogs that also
 * carry the payment-terms disclosure. Each dialog's owner is the window hosting this control,
 * looked up when the prompt runs rather than when it is assigned.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// Reusable product subscription view. Wires the view model's confirmation prompts to themed
/// dialogs so the view model stays free of WPF.
/// </summary>
public partial class ProductSubscriptionView : UserControl
{
    public ProductSubscriptionView()
    {
        InitializeComponent();
        // This runs on every DataContext change, so each new view model gets its own set of
        // delegates, and each set captures this control.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not ProductSubscriptionsViewModel view) { return; }
            // Themed confirm dialog is a strict Yes/No, not MessageBox — the view owns the WPF
            // dialog so the headless ViewModel stays UI-free.
            view.ConfirmCancel = message =>
                ThemedMessageDialog.Show(message, IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common.Confirm"],
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            // This is the same Yes/No dialog as the cancel prompt; only the message passed in by
            // the view model differs.
            view.ConfirmDisableAutopay = message =>
                ThemedMessageDialog.Show(message, IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common.Confirm"],
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            // Owned-license pool warning lives here (not in the headless ViewModel) so the VM stays
            // WPF-free.
            view.ConfirmDespitePoolCoverage = (id, planTier) =>
                PoolCoverageWarning.ConfirmPurchaseAsync(
                    Window.GetWindow(this), id, planTier, CancellationToken.None);
            // The message is built in layers: an optional product intro, then the order total,
            // then a paragraph chosen by card state, then the closing confirmation line, with a
            // blank line between layers.
            view.ConfirmPayNow = (total, currency, alreadyHasCardOnFile, cardSaveConsent, productName) =>
            {
                var amount = BillingSummary.AmountText(total, currency);
                var orderSummary = LocalizationService.Instance.GetString("Common.OrderIntroWithTotal", amount);
                // Example: with a product name and amount text A, the summary is the product
                // intro, a blank line, then the intro with A. A null or empty name leaves only the
                // intro with A.
                if (!string.IsNullOrEmpty(productName))
                {
                    orderSummary = LocalizationService.Instance.GetString("Common.OrderIntroForProduct", productName)
                        + Environment.NewLine + Environment.NewLine + orderSummary;
                }

                // A saved card takes precedence over cardSaveConsent. Only when both are false is
                // the recurring-consent notice composed around the summary, with keys resolved
                // through the localization service.
                var message = alreadyHasCardOnFile
                    ? orderSummary + Environment.NewLine + Environment.NewLine
                        + LocalizationService.Instance["Common.PayWithSavedPaymentMethodMessage"]
                    : cardSaveConsent
                        ? orderSummary + Environment.NewLine + Environment.NewLine
                            + LocalizationService.Instance["Subscription.SaveCardConsentAppendAlt"]
                        : RecurringConsentNotice.Compose(orderSummary, true,
                            key => LocalizationService.Instance[key]);
                message += Environment.NewLine + Environment.NewLine + LocalizationService.Instance["Common.PayConfirmMessageAlt"];

                // PaymentProviderNotice appends its text to the finished message before it becomes
                // the dialog body.
                var dialog = ThemedMessageDialog.BuildConsentDialog(
                    PaymentProviderNotice.AppendTo(message),
                    LocalizationService.Instance["Common.PayConfirmTitle"],
                    LocalizationService.Instance["Common.PayConfirmConfirm"],
                    LocalizationService.Instance["Common.PayConfirmUniversal"],
                    LocalizationService.Instance["Common.Cancel"],
                    "PayNowButton", Window.GetWindow(this),
                    "PayConfirmDecline",
                    LocalizationService.Instance["Common.PayConfirmTitle"]);
                AddPaymentTermsDisclosure(dialog);
                // A null ShowDialog result counts as a decline, so only an explicit true confirms
                // payment.
                return dialog.ShowDialog() ?? false;
            };
            view.ConfirmPersonalDataConsent = () =>
            {
                // The body argument is empty here, and the consent message goes in the last
                // argument.
                var dialog = ThemedMessageDialog.BuildConsentDialog(string.Empty,
                    LocalizationService.Instance["Subscription.PersonalDataConsentConfirmTitle"],
                    LocalizationService.Instance["Common.PayConfirmConfirm"], LocalizationService.Instance["Common.PayConfirmUniversal"], LocalizationService.Instance["Common.Cancel"],
                    "PayNowButton", Window.GetWindow(this), "PersonalDataConfirmDecline",
                    LocalizationService.Instance["Subscription.PersonalDataConsentConfirmMessage"]);
                AddPaymentTermsDisclosure(dialog);
                return dialog.ShowDialog() ?? false;
            };
        };
    }

    /// <summary>Adds the payment-terms disclosure to a payment confirmation dialog.</summary>
    private static void AddPaymentTermsDisclosure(ThemedMessageDialog dialog)
    {
        // The title, summary, link text, automation name and button label are localized, but the
        // two link targets are fixed strings.
        dialog.AddDisclosure(
            LocalizationService.Instance["Subscription.PaymentTermsDisclosureTitle"],
            LocalizationService.Instance["Subscription.PaymentTermsDisclosureSummary"],
            "https://shop.example/terms",
            LocalizationService.Instance["Subscription.PaymentTermsLinkText"],
            LocalizationService.Instance["Subscription.PaymentTermsLinkAutomationName"],
            "https://shop.example/terms/report",
            LocalizationService.Instance["Common.Cancel"]);
    }
}
