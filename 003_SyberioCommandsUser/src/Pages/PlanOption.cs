namespace Syberio.Commands.User.Pages;

/// <summary>
/// Тариф на карточке продукта: копия <see cref="IxveLor.Infrastructure.ApiClient.ProductPlanDto"/>
/// (заполняется в LoadProductPlansAsync) и цены, выведенные из неё для карточек и переключателя периода.
/// </summary>
public sealed class PlanOption
{
    public Guid PlanId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PlanTier { get; set; } = string.Empty;
    /// <summary>Free, Perpetual или Subscription.</summary>
    public string BillingModel { get; set; } = string.Empty;
    public string LicenseMode { get; set; } = string.Empty;
    public decimal? MonthlyPrice { get; set; }
    public decimal? YearlyPrice { get; set; }
    public decimal? OneTimePrice { get; set; }
    public decimal? MaintenanceYearlyPrice { get; set; }
    public string? Currency { get; set; }
    public int? MaxSeats { get; set; }
    public int? TrialDays { get; set; }
    public bool IsRecommended { get; set; }
    public int SortOrder { get; set; }
    public string? Description { get; set; }
    public string[]? Highlights { get; set; }
    public string? Badge { get; set; }
    public List<string> Features { get; set; } = new();
    public bool FeaturesOnCardOnly { get; set; }

    /// <summary>У тарифа есть платное годовое обслуживание (бессрочная лицензия).</summary>
    public bool HasMaintenance => MaintenanceYearlyPrice is > 0;

    /// <summary>Годовая цена есть и больше нуля.</summary>
    public bool HasYearlyOffer => YearlyPrice is > 0;

    /// <summary>
    /// Цена тарифа без выбора периода: разовая, иначе месячная, иначе годовая (подписка без месячной
    /// цены показывается за год), иначе 0.
    /// </summary>
    public decimal DisplayPrice => OneTimePrice ?? MonthlyPrice ?? YearlyPrice ?? 0m;

    /// <summary>Год дешевле двенадцати месяцев.</summary>
    public bool HasYearlyDiscount => HasYearlyOffer && MonthlyPrice is > 0 && YearlyPrice < MonthlyPrice * 12;

    /// <summary>Экономия годовой оплаты против двенадцати месячных, в целых процентах; 0 без скидки.</summary>
    public int YearlySavingsPercent => HasYearlyDiscount
        ? (int)Math.Round((1m - YearlyPrice!.Value / (MonthlyPrice!.Value * 12)) * 100m, MidpointRounding.AwayFromZero)
        : 0;
}
