/*
 * Connects a subscription view-model's confirmation and consent delegates to modal themed dialogs
 * whenever the control's data context becomes that view-model. The two yes/no delegates map only a
 * Yes answer to true. Pay-now and contact consent build consent dialogs owned by the containing
 * window, attach the shared personal-data disclosure, and report true only when the dialog returns
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// Shared Subscription surface. Wires the delegates the view-model declares
/// (confirmations, payment, consent) to themed dialogs.
/// </summary>
public partial class PoolSubscriptionView : UserControl
{
    public PoolSubscriptionView()
    {
        InitializeComponent();
        // Because this is hooked in the constructor, delegates are assigned each time a data
        // context is set or replaced later, not only once.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any other data context, including null, leaves every delegate untouched; only a newly
        // set view-model of this type receives them.
        if (e.NewValue is PoolSubscriptionViewModel vm)
        {
            // Every result other than Yes, such as No or closing the box, is treated as refusal.
            vm.ConfirmCancel = message => ThemedMessageDialog.Show(
                message,
                Localization.LocalizationService.Instance["CancelModeConfirmationNeverMind"],
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            vm.ConfirmDisableAutopay = message => ThemedMessageDialog.Show(
                message,
                Localization.LocalizationService.Instance["CancelModeConfirmationNeverMind"],
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            // The view-model supplies the amount, the currency and two flags; all wording is
            // decided here in the view.
            vm.ConfirmPayNow = (amount, currency, firstCharge, hasAvailability)
                => AskToChargeNow(amount, currency, firstCharge, hasAvailability);
            vm.ConfirmPersonalDataConsent = () => AskPersonalDataConsent();
        }
    }

    // One general personal-data disclosure, shared by the pay-now and the contact
    // consent dialogs.
    private static void AddPersonalDataDisclosure(ThemedMessageDialog dialog)
        => dialog.AddDisclosure(
            Localization.LocalizationService.Instance["Consent_ProviderHeading"],
            Localization.LocalizationService.Instance["Consent_ProviderIntro"],
            "Our Security management team",
            Localization.LocalizationService.Instance["Consent_ProviderBody"],
            Localization.LocalizationService.Instance["Consent_ProviderView"],
            "https://peldavex.com/governance/security/",
            Localization.LocalizationService.Instance["CancelModeConfirmation_NeverMind"]);

    /// <summary>Pay now shows the price that must be accepted, then one confirm. A first
    /// charge adds the offer line, an availability purchase adds the purchase line,
    /// otherwise the recurring consent wording is composed around the price.</summary>
    private bool AskToChargeNow(decimal amountMajorUnits, string currencyCode, bool isFirstCharge, bool hasAvailabilityPurchase)
    {
        // The amount is formatted once and placed into the localized confirmation template, which
        // every wording branch below starts from.
        string amount = BillingSummary.AmountText(amountMajorUnits, currencyCode);
        string confirmation = Localization.LocalizationService.Instance.GetString("PayNow_ConfirmationX", amount);
        // A first charge takes precedence over an availability purchase: with both flags true,
        // only the offer line is appended. Only when both flags are false is the recurring consent
        // text composed from the confirmation, true and a key lookup.
        string topLine = isFirstCharge
            ? confirmation + System.Environment.NewLine + System.Environment.NewLine + Localization.LocalizationService.Instance["PayNow_OfferConfirmation"]
            : hasAvailabilityPurchase
            ? confirmation + System.Environment.NewLine + System.Environment.NewLine + Localization.LocalizationService.Instance["PayNow_PurchaseConfirmation"]
            : RecurringConsentNotice.Compose(
                confirmation,
                true,
                key => Localization.LocalizationService.Instance[key]);
        // The message stacks the chosen top line, a blank line, the plan-described-on-page line,
        // then the provider notice after a further blank line.
        var dialog = ThemedMessageDialog.BuildConsentDialog(
            PaymentProviderNotice.AppendTo(topLine + System.Environment.NewLine + System.Environment.NewLine + Localization.LocalizationService.Instance["PayNow_RecurringPlanDescribedOnPage"]),
            Localization.LocalizationService.Instance["PayNow_ConfirmationPayNow"],
            Localization.LocalizationService.Instance["CancelModeConfirmation_Back"],
            Localization.LocalizationService.Instance["CancelModeConfirmation_BackToImagecCaptureDetails"],
            Localization.LocalizationService.Instance["CancelModeConfirmation_NeverMind"],
            "payNowButton",
            Window.GetWindow(this), "payNowDialog",
            Localization.LocalizationService.Instance["PayNow_ConfirmationPayNow"]);
        // The disclosure is added before ShowDialog, which blocks until the dialog closes, so it
        // is present while the user decides.
        AddPersonalDataDisclosure(dialog);
        // The nullable result counts only true as acceptance; false or null means decline.
        return dialog.ShowDialog() == true;
    }

    /// <summary>The standalone contact consent dialog.</summary>
    private bool AskPersonalDataConsent()
    {
        // Unlike pay-now, the main message is empty here, and the contact intro and bullet text
        // are passed through the other parameters.
        var dialog = ThemedMessageDialog.BuildConsentDialog(
            string.Empty,
            Localization.LocalizationService.Instance["Consent_ContactIntro"],
            Localization.LocalizationService.Instance["CancelModeConfirmation_Back"],
            Localization.LocalizationService.Instance["CancelModeConfirmation_BackToImagecCaptureDetails"],
            Localization.LocalizationService.Instance["CancelModeConfirmation_NeverMind"],
            "payNowButton",
            Window.GetWindow(this), "consentDialog",
            Localization.LocalizationService.Instance["Consent_ContactBullet"]);
        AddPersonalDataDisclosure(dialog);
        return dialog.ShowDialog() == true;
    }
}
