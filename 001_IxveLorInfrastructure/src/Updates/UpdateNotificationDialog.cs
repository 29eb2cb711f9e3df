using System.Windows;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Уведомление о новой версии панели и выбор пользователя. «Установить» ведёт к установщику,
/// после запуска которого панель закрывается штатно — через <see cref="PanelExitHandler"/>.
/// </summary>
public static class UpdateNotificationDialog
{
    /// <summary>
    /// Штатный выход панели (UserApp: PerformShutdown — трей, мьютекс, слушатель команд).
    /// Не задан — <see cref="Application.Shutdown()"/>.
    /// </summary>
    public static Action? PanelExitHandler { get; set; }

    private static LocalizationService L => LocalizationService.Instance;

    /// <summary>
    /// «Установить» / «Позже»; обязательное — «Установить» / «Отложить», пока паузы не кончились,
    /// затем только «Установить». Вызывать на потоке окон.
    /// </summary>
    internal static UpdateDialogChoice Show(AppUpdateInfo info, string currentVersion, int postponesLeft)
    {
        var message = L.GetString("Update_AvailableFmt", info.LatestVersion, currentVersion, info.FormattedSize);
        if (!string.IsNullOrWhiteSpace(info.Changelog))
            message += "\n\n" + info.Changelog;

        if (info.IsRequired && postponesLeft == 0)
        {
            ThemedMessageDialog.Show(message, L["Update_Title"], MessageBoxButton.OK, MessageBoxImage.Information,
                okButtonText: L["Update_Install"]);
            return UpdateDialogChoice.Install;
        }

        var result = ThemedMessageDialog.Show(message, L["Update_Title"], MessageBoxButton.YesNo, MessageBoxImage.Information,
            okButtonText: L["Update_Install"],
            noButtonText: info.IsRequired ? L.GetString("Update_PostponeFmt", postponesLeft) : L["Update_Later"]);
        if (result == MessageBoxResult.Yes)
            return UpdateDialogChoice.Install;
        return info.IsRequired ? UpdateDialogChoice.Postpone : UpdateDialogChoice.Later;
    }

    /// <summary>Панель выходит, чтобы установщик заменил её файлы; перезапустит её ожидальщик.</summary>
    internal static void ExitPanel()
    {
        var exit = PanelExitHandler;
        if (exit is not null)
            exit();
        else
            Application.Current?.Shutdown();
    }
}
