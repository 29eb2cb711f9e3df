using System;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.Wpf.ViewModels
{
    /// <summary>One selectable product plan in the StudiosPage ChangePlan dialog —
    /// a projection of <c>ProductPlanListItem</c> plus the dialog's "is
    /// this the studio's current plan?" flag. Immutable.</summary>
    public sealed class ProductPlanChangeOption
    {
        public ProductPlanChangeOption(Guid planId, string name, decimal? periodPrice, string currency, string period, bool isCurrent, string? planTier = null)
        {
            PlanId = planId;
            // Name is normalised to empty so bindings never see null; Currency and Period are
            // stored as given.
            Name = name ?? string.Empty;
            PeriodPrice = periodPrice;
            Currency = currency;
            Period = period;
            IsCurrent = isCurrent;
            PlanTier = planTier;
        }

        public Guid PlanId { get; }
        public string? PlanTier { get; }
        public string Name { get; }
        public decimal? PeriodPrice { get; }
        public string Currency { get; }
        public string Period { get; }

        /// <summary>True when this row is the studio's CURRENT plan — the
        /// dialog's "you're already on this plan" marker.</summary>
        public bool IsCurrent { get; }

        /// <summary>True when the plan is not the current one and has a positive price.</summary>
        public bool IsChangeable => !IsCurrent && PeriodPrice is decimal price && price > decimal.Zero;

        /// <summary>Formats <see cref="PeriodPrice"/> with the localized monthly or yearly
        /// price format and the shell's <c>PageHelpers.CurrencySymbol</c> mapping.</summary>
        public string PeriodPriceText
        {
            get
            {
                // A plan without a price shows empty text rather than a zero amount.
                if (PeriodPrice is not decimal p) return string.Empty;
                // Period is compared with the BillingPeriod.Month enum name as a string; any other
                // value, including null, uses the yearly format.
                var format = Period == nameof(IxveLor.Infrastructure.ApiClient.BillingPeriod.Month)
                    ? Loc.Subscription.Month
                    : Loc.Catalog.Year;
                // The format takes the number as its first argument and the currency symbol as its
                // second.
                return LocalizationService.Instance.GetString(format, IxveLor.Infrastructure.ApiClient.MoneyText.Number(p), PageHelpers.CurrencySymbol(Currency));
            }
        }
    }
}
