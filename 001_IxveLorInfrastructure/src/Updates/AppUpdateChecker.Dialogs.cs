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
        // Without a WPF application (tests, hosts with no windows), nothing is shown and the
        // caller gets default: no message, no choice, no progress window.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return default;
        // Invoke blocks the calling background thread until the action returns, including while a
        // modal dialog stays open.
        return dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
    }

    partial void Notify(string key, bool warning) =>
        OnUi(() => ThemedMessageDialog.Show(
            L[key],
            L["Update_Title"],
            MessageBoxButton.OK,
            warning ? MessageBoxImage.Warning : MessageBoxImage.Information));

    partial void Prompt(AppUpdateInfo info, int postponesLeft, ref UpdateDialogChoice choice) =>
        choice = OnUi<UpdateDialogChoice?>(() => UpdateNotificationDialog.Show(info, _currentVersion, postponesLeft))
            ?? UpdateDialogChoice.Later;

    partial void OpenProgress(string version, ref IUpdateProgressSink? progress) =>
        progress = OnUi<IUpdateProgressSink?>(() =>
        {
            var dialog = new UpdateProgressDialog(version);
            dialog.Show();
            return new DialogProgress(dialog);
        });

    partial void Localize(string key, ref string text) => text = L[key];

    partial void ShutdownForInstaller() =>
        OnUi(() =>
        {
            // The bool is returned only so the lambda fits Func<T>.
            UpdateNotificationDialog.ExitPanel();
            return true;
        });

    /// <summary>
    /// Forwards progress calls straight to the dialog; it does not switch threads itself.
    /// </summary>
    private sealed class DialogProgress(UpdateProgressDialog dialog) : IUpdateProgressSink
    {
        public void Stage(UpdateStage stage) => dialog.SetStage(stage);
        public void Downloaded(long bytesDone, long? totalBytes) => dialog.ReportDownload(bytesDone, totalBytes);
        public void Fail(UpdateStage stage, string message) => dialog.ShowStageError(stage, message);
        public void Relaunch() => dialog.ShowRelaunchNotice();
    }
}
