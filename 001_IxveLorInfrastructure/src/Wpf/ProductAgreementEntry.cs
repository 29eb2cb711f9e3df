using System;
using System.Threading.Tasks;
using System.Windows;
using IxveLor.Infrastructure.Legal;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Входной билет в «Мои лицензии» и в скачивание: действие продолжается только при
/// согласии с офертой вендора.
/// </summary>
public static class ProductAgreementEntry
{
    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>
    /// Вызывать из режимов действия: «Мои лицензии» и скачивание. Если оферту не удалось
    /// загрузить, показывается предупреждение.
    /// </summary>
    public static async Task<bool> EnsureAsync(Window owner, Guid productId, Guid? releaseId)
    {
        ProductAgreementGateOutcome outcome = await ProductAgreementGate.EnsureAsync(
            owner,
            productId,
            releaseId);

        // Only a failed load shows the warning; other outcomes return silently, and the caller
        // relies on CanProceed alone.
        if (outcome.Result == ProductAgreementGateResult.Failed)
        {
            // The gate's own message wins; the generic load-failed text is used only when it gives
            // none.
            ThemedMessageDialog.Show(
                outcome.Message ?? Loc["ProductAgreement_LoadFailed"],
                Loc["ProductAgreement_WindowTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // A failed outcome still returns CanProceed as the gate set it, so the warning does not by
        // itself block the action.
        return outcome.CanProceed;
    }
}
