/*
 * Maps whether a saved payment method exists to a three-state autopay value and gives its
 * localized renewal label.
 */
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public static class AutopayDisplay
{
    /// <summary>
    /// A null input maps to Unknown rather than NotAllowed.
    /// </summary>
    public static AutopayState From(bool? hasSavedPaymentMethod) => hasSavedPaymentMethod switch
    {
        true => AutopayState.Allowed,
        false => AutopayState.NotAllowed,
        _ => AutopayState.Unknown
    };

    public static string Text(AutopayState state)
    {
        var l = LocalizationService.Instance;
        // Any state other than Allowed or NotAllowed, Unknown included, shows the unknown text.
        return state switch
        {
            AutopayState.Allowed => l[LocalizationKeys.SubscriptionRenewalAllowed],
            AutopayState.NotAllowed => l[LocalizationKeys.SubscriptionRenewalNotAllowed],
            _ => l[LocalizationKeys.SubscriptionRenewalUnknown]
        };
    }
}
