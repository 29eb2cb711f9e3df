using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Тариф на карточке продукта: копия <see cref="ProductPlanDto"/> (заполняется в LoadProductPlansAsync)
/// и цены, выведенные из неё для карточек и переключателя периода.
/// </summary>
public sealed class PlanOption : ProductPlanDto
{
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
