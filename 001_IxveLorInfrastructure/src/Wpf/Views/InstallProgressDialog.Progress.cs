/*
 * Turns an InstallProgress report into a MarkStep call on the UI thread, mapping each stage to the
 * index of its standard step.
 */
using IxveLor.Infrastructure.Installation.Models;

namespace IxveLor.Infrastructure.Wpf.Views;

public sealed partial class InstallProgressDialog
{
    /// <summary>Ход операции: этап отмечает шаги, процент — полосу, сообщение — строку состояния.</summary>
    public void ReportProgress(InstallProgress progress)
    {
        // A null report is ignored.
        if (progress == null)
            return;
        if (!Dispatcher.CheckAccess())
        {
            // A report from another thread is re-posted to the dispatcher without waiting, so the
            // reporting thread is not blocked.
            Dispatcher.BeginInvoke(() => ReportProgress(progress));
            return;
        }

        // Any stage not listed maps to 6, one past the last of the six standard steps, which
        // MarkStep treats as finished.
        var step = progress.Stage switch
        {
            InstallStage.Preparing => 0,
            InstallStage.Downloading => 1,
            InstallStage.Verifying => 2,
            InstallStage.Extracting => 3,
            InstallStage.Installing => 4,
            InstallStage.Registering => 5,
            _ => 6,
        };
        MarkStep(step, progress.Percent, progress.Message);
    }
}
