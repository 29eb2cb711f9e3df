using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>Правила смены тарифа продукта, общие для карточки подписки и страницы продукта.</summary>
public static class ProductPlanChangeResolver
{
    /// <summary>Бесплатный уровень: он никогда не считается текущим платным тарифом.</summary>
    public const string FreeTier = nameof(PlanTier.Free);
}
