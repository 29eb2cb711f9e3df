using System.Windows;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Views;

namespace IxveLor.Infrastructure.Updates;

/// <summary>Окна самообновления: сообщения, предложение, ход установки, выход панели.</summary>
public sealed partial class AppUpdateChecker
{
    private static LocalizationService L => LocalizationService.Instance;

    /// <summary>На потоке окон; без приложения WPF — значение по умолчанию.</summary>
    private static T? OnUi<T>(Func<T> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return default;
        return dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
    }

    partial void Notify(string key, bool warning) =>
        OnUi(() => ThemedMessageDialog.Show(
            L[key],
            L["Update_Title"],
            MessageBoxButton.OK,
            warning ? MessageBoxImage.Warning : MessageBoxImage.Information));

    /// <summary>
    /// «Установить» / «Позже»; обязательное — «Установить» / «Отложить», пока паузы не кончились,
    /// затем только «Установить».
    /// </summary>
    partial void Prompt(AppUpdateInfo info, int postponesLeft, ref UpdateDialogChoice choice)
    {
        var message = L.GetString("Update_AvailableFmt", info.LatestVersion, _currentVersion, info.FormattedSize);
        if (!string.IsNullOrWhiteSpace(info.Changelog))
            message += "\n\n" + info.Changelog;

        choice = OnUi<UpdateDialogChoice?>(() =>
        {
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
        }) ?? UpdateDialogChoice.Later;
    }

    partial void OpenProgress(string version, ref IUpdateProgressSink? progress) =>
        progress = OnUi<IUpdateProgressSink?>(() =>
        {
            var dialog = new UpdateProgressDialog(version);
            dialog.Show();
            return new DialogProgress(dialog);
        });

    partial void Localize(string key, ref string text) => text = L[key];

    /// <summary>Панель выходит, чтобы установщик заменил её файлы; перезапустит её ожидальщик.</summary>
    partial void ShutdownForInstaller() =>
        OnUi(() =>
        {
            Application.Current.Shutdown();
            return true;
        });

    private sealed class DialogProgress(UpdateProgressDialog dialog) : IUpdateProgressSink
    {
        public void Stage(UpdateStage stage) => dialog.SetStage(stage);
        public void Downloaded(long bytesDone, long? totalBytes) => dialog.ReportDownload(bytesDone, totalBytes);
        public void Fail(UpdateStage stage, string message) => dialog.ShowStageError(stage, message);
        public void Relaunch() => dialog.ShowRelaunchNotice();
    }
}
