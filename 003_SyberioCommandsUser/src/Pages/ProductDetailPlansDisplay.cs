using IxveLor.Infrastructure.Diagnostics;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Решает, что показать в блоке тарифов карточки продукта, когда тарифов нет:
/// сбой загрузки у платного продукта — отдельный исход (вызывающая сторона
/// дополнительно поднимает его в <see cref="FailureFunnel"/>); пустой список
/// у платного продукта — «тарифы не настроены»; иначе — статический блок цены.
/// Только чистая логика; XAML-видимость живёт на вызывающей стороне.
/// </summary>
public static class ProductDetailPlansDisplay
{
    /// <param name="productHasPaidTier">У продукта есть платный уровень.</param>
    public static EmptyPlansAction EmptyPlansState(
        ProductDetailPlansLoad outcome,
        bool productIsFree,
        bool productHasPaidTier)
    {
        // Платный продукт, загрузка тарифов не удалась: сеть/сервис —
        // НЕ осмысленное «тарифов нет».
        if (outcome == ProductDetailPlansLoad.Failed && !productIsFree && productHasPaidTier)
        {
            // This applies only when a paid product failed to load. A failure for a free product
            // falls through to the static price.
            return EmptyPlansAction.LoadError;
        }

        // Ответ получен, но у платного продукта список тарифов пуст.
        if (outcome == ProductDetailPlansLoad.Succeeded && !productIsFree)
        {
            // Reached for any non-free product with an empty list, even when productHasPaidTier is
            // false.
            return EmptyPlansAction.NoPlans;
        }

        // Covers free products and paid products whose load failed without a paid tier.
        return EmptyPlansAction.StaticPrice;
    }

    public enum EmptyPlansAction
    {
        /// <summary>Показать ошибку загрузки тарифов.</summary>
        LoadError,

        /// <summary>Показать «Для этого продукта тарифы не настроены».</summary>
        NoPlans,

        /// <summary>Показать статическую цену.</summary>
        StaticPrice,
    }
}
