using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Решает, показывать ли на карточке продукта бейдж «N дней демо»:
/// только когда у продукта есть демо и его можно начать.
/// Только чистая логика; XAML-биндинг Visibility живёт на вызывающей
/// стороне.
/// </summary>
public static class ProductDetailBadgeDisplay
{
    /// <summary>
    /// All three must hold. A null status, or zero or negative trialDays, never shows the badge.
    /// </summary>
    public static bool OffersTrialBadge(bool productHasTrial, int trialDays, ProductStatusDto? status)
        => productHasTrial && trialDays > 0 && (status?.CanStartTrial ?? false);
}
