using IxveLor.Infrastructure.Configuration;
using System.Windows;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.DependencyInjection;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Views;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Точка входа проверки обновлений для внешних вызовов: показ диалога,
/// скачку и ход установщика ведёт <see cref="AppUpdateChecker"/>.
/// </summary>
public static class AppUpdateLauncher
{
    /// <summary>
    /// Есть ли обновление: не запуская установку. Без чекера — результат неизвестен.
    /// </summary>
    public static async Task<AppUpdateProbe> ProbeAsync()
    {
        // TryResolve returns null when no checker is registered; probing then reports Unknown
        // instead of throwing.
        var checker = ServiceContainer.Global.TryResolve<AppUpdateChecker>();
        return checker is not null
            ? await checker.ProbeAsync()
            : AppUpdateProbe.Unknown;
    }

    /// <summary>
    /// Ручная проверка по явному действию — диалог, выбор
    /// пользователя, ход установки. Без чекера — сообщение, не
    /// молчание.
    /// </summary>
    public static async Task CheckNowAsync()
    {
        // A manual check must never end silently: without a checker the user gets a warning dialog
        // instead.
        var checker = ServiceContainer.Global.TryResolve<AppUpdateChecker>();
        if (checker is null)
        {
            // No owner window is passed, so the dialog can appear even when no panel window
            // exists.
            ThemedMessageDialog.Show(
                LocalizationService.Instance["Install_AppTooOldNoUpdateYet"],
                LocalizationService.Instance["Trial_AppTooOldTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                owner: null);
            return;
        }

        // Dialog, user choice and installer flow all happen inside the checker; this method only
        // routes the call.
        await checker.CheckNowAsync();
    }
}
