using System.Windows.Controls;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// The shared in-payment-flow notice about the payment provider. Shown under the
/// plan picker and appended to payment confirmation text - one definition, no drift.
/// </summary>
public partial class PaymentProviderNotice : UserControl
{
    public PaymentProviderNotice()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Append the payment-provider line to a confirmation message, separated by a blank
    /// line.
    /// </summary>
    public static string AppendTo(string message)
    {
        // Throws on null rather than producing a notice with no message above it.
        ArgumentNullException.ThrowIfNull(message);
        // Two newlines leave one blank line between the message and the provider notice.
        return message + Environment.NewLine + Environment.NewLine + Localization.LocalizationService.Instance["PaymentProvider_Notice"];
    }

    /// <summary>
    /// A plan offers a purchase only while it is not the current plan and its billing
    /// model is not <c>Free</c>.
    /// </summary>
    public static bool PlanOffersPurchase(string billingModel, bool isCurrentPlan)
        => !isCurrentPlan
           && !string.Equals(billingModel, "Free", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The notice renders only while at least one plan is still purchasable.
    /// </summary>
    public static bool IsShownUnderPlans(IEnumerable<bool> planOffersPurchase)
    {
        ArgumentNullException.ThrowIfNull(planOffersPurchase);
        // An empty sequence yields false, so the notice is hidden when no plans are listed.
        return planOffersPurchase.Any(offers => offers);
    }
}
