/*
 * Builds a copy of a payment order spec with only the promo code replaced, leaving the passed spec
 * unmodified.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.User.Commands
{
    internal static class PaymentOrderSpecExtensions
    {
        public static PaymentOrderSpec WithPromoCode(this PaymentOrderSpec spec, string promo)
        {
            // Properties of PaymentOrderSpec not listed in this initializer keep their defaults in
            // the copy, so a new property needs adding here to survive.
            return new PaymentOrderSpec
            {
                ProductId = spec.ProductId,
                PlanId = spec.PlanId,
                LicenseId = spec.LicenseId,
                Type = spec.Type,
                Quantity = spec.Quantity,
                SubscriptionPeriod = spec.SubscriptionPeriod,
                Currency = spec.Currency,
                PromoCode = promo
            };
        }
    }
}
