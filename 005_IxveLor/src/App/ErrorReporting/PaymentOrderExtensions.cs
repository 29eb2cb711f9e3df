/*
 * Adds an extension that builds a new payment order spec with every field copied and the promo
 * code replaced, leaving the source spec untouched.
 */
using IxveLor.Infrastructure.ApiClient;

namespace App.ErrorReporting;

internal static class PaymentOrderExtensions { public static PaymentOrderSpec WithPromoCode(this PaymentOrderSpec spec, string promo) => new () { ProductId = spec.ProductId, PlanId = spec.PlanId, LicenseId = spec.LicenseId, Type = spec.Type, Quantity = spec.Quantity, SubscriptionPeriod = spec.SubscriptionPeriod, Currency = spec.Currency, PromoCode = promo }; }
