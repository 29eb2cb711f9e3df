using System;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// Item in /api/user/pool-subscription/plans response.
    /// MonthlyPrice/YearlyPrice come as null, FE makes batch GetSoloPriceForRegion.
    /// </summary>
    public class PoolPlanClientDto
    {
        /// <summary>
        /// The plan id, sent as NewPoolPlanId in change and proration requests.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>Tier name as string for deserialization (e.g. "Pro").</summary>
        public string PlanTier { get; set; } = "Pro";

        /// <summary>
        /// Nullable, so a missing price shows as empty text and not as zero.
        /// </summary>
        public decimal? MonthlyPrice { get; set; }
        public decimal? YearlyPrice { get; set; }

        /// <summary>
        /// Localized monthly base price text built from ProductSub_PerMonthFmt
        /// with the RUB currency symbol.
        /// </summary>
        [JsonIgnore]
        public string MonthlyPriceText => MonthlyPrice == null
            ? ""
            : LocalizationService.Instance.GetString("ProductSub_PerMonthFmt",
                  MoneyText.Number(MonthlyPrice.Value),
                  PageHelpers.CurrencySymbol("RUB"));

        /// <summary>Localized yearly base price text (see <see cref="MonthlyPriceText"/>).</summary>
        [JsonIgnore]
        public string YearlyPriceText => YearlyPrice == null
            ? ""
            : LocalizationService.Instance.GetString("ProductSub_PerYearFmt",
                  MoneyText.Number(YearlyPrice.Value),
                  PageHelpers.CurrencySymbol("RUB"));

        /// <summary>True for this plan when the account's current pool tier equals it.</summary>
        [JsonIgnore]
        public bool IsCurrent { get; set; }

        /// <summary>True for this plan when the account has a pending tier change to it.</summary>
        [JsonIgnore]
        public bool CanCancelPendingChange { get; set; }

        /// <summary>True when this plan can be purchased or changed to from the current state.</summary>
        [JsonIgnore]
        public bool IsSelectable => !IsCurrent;

        /// <summary>True when the tier has a non-zero Monthly base price.</summary>
        [JsonIgnore]
        public bool HasMonthlyPrice => MonthlyPrice is > 0;

        /// <summary>True when the tier has a non-zero Yearly base price.</summary>
        [JsonIgnore]
        public bool HasYearlyPrice => YearlyPrice is > 0;

        /// <summary>Price text for the currently selected pool billing period.</summary>
        [JsonIgnore]
        public string PeriodPriceText { get; set; } = "";

        /// <summary>True when the tier has a non-zero price for the currently selected billing period.</summary>
        [JsonIgnore]
        public bool IsAvailableForSelectedPeriod { get; set; } = true;

        /// <summary>This tier's price for the ACTIVE subscription period, for change-flow UI.</summary>
        [JsonIgnore]
        public string SubscriptionPeriodPriceText { get; set; } = "";

        /// <summary>
        /// True when the tier has a non-zero price for the account's ACTIVE
        /// subscription period — the period a plan change keeps.
        /// </summary>
        [JsonIgnore]
        public bool IsAvailableForSubscriptionPeriod { get; set; } = true;

        /// <summary>
        /// True when the plan is not current but has no price for the account's
        /// current subscription period. Drives the
        /// Subscription page's dimmed + "Selected" state: the account can switch
        /// tiers within its (monthly or yearly) period but not switch periods, so
        /// a tier with no price in that period cannot be picked. `IsChangeable`
        /// (`IsSelectable && IsAvailableForSubscriptionPeriod`) is false while this
        /// is set.
        /// </summary>
        [JsonIgnore]
        public bool ShowChangeUnavailableNote => IsSelectable && !IsAvailableForSubscriptionPeriod;

        /// <summary>Localized "not sold at current period" note shown under a dimmed plan.</summary>
        [JsonIgnore]
        public string ChangeUnavailableNote => ShowChangeUnavailableNote
            ? LocalizationService.Instance.GetString("PoolSub_PlanNotSoldForPeriod")
            : "";

        /// <summary>True when this plan can be used for a tier change.</summary>
        [JsonIgnore]
        public bool IsChangeable => IsSelectable && IsAvailableForSubscriptionPeriod;

        /// <summary>Localized tier name (Free/Pro/Team) for UI display.</summary>
        [JsonIgnore]
        public string TierName => Wpf.Helpers.ReviewAtReviewText.TryTierName(PlanTier, out var name)
            ? name
            : LocalizationService.Instance["Common_NoData"];

        /// <summary>Formatted monthly price amount for UI.</summary>
        [JsonIgnore]
        public string MonthlyPriceAmountText => MonthlyPrice is null
            ? ""
            : PageHelpers.FormatCurrency(MonthlyPrice.Value, "RUB");

        /// <summary>Formatted yearly price amount for UI.</summary>
        [JsonIgnore]
        public string YearlyPriceAmountText => YearlyPrice is null
            ? ""
            : PageHelpers.FormatCurrency(YearlyPrice.Value, "RUB");

        /// <summary>Sellers with active paid access to a product covered by this pool and tier.</summary>
        [JsonIgnore]
        public int? Subscribers30d { get; set; }
    }
}
