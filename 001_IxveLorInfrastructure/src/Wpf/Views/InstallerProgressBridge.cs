/*
 * Connects installer progress to an InstallProgressDialog in two ways. Attach subscribes to a
 * PluginInstaller's ProgressChanged event and returns a disposable that unsubscribes, and For
 * wraps the dialog's ReportProgress in a Progress<T>. Event arguments pass through Map, which
 * derives a stage from percentage thresholds and clamps the percent. Dispose the result of Attach
 * to stop the updates.
 */
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Models;

namespace IxveLor.Infrastructure.Wpf.Views
{
    /// <summary>
    /// Maps installer progress onto the dialog, deriving the stage from the percentage.
    /// </summary>
    public static class InstallerProgressBridge
    {
        /// <summary>
        /// Each call adds its own handler, and disposing the returned object removes exactly that
        /// handler.
        /// </summary>
        public static IDisposable Attach(PluginInstaller installer, InstallProgressDialog dialog)
        {
            ArgumentNullException.ThrowIfNull(installer);
            ArgumentNullException.ThrowIfNull(dialog);

            // A named local function gives one delegate instance, so the same one can be removed
            // again in Detach.
            void Handler(object? sender, InstallProgressEventArgs args) =>
                dialog.ReportProgress(Map(args.Message, args.Percentage));

            installer.ProgressChanged += Handler;
            return new Detach(() => installer.ProgressChanged -= Handler);
        }

        /// <summary>
        /// Convenience for installers that report via <see cref="IProgress{InstallProgress}"/>.
        /// </summary>
        public static IProgress<InstallProgress> For(InstallProgressDialog dialog)
        {
            ArgumentNullException.ThrowIfNull(dialog);
            // Progress<T> captures the current synchronization context when it is constructed, so
            // creating it on the UI thread sends reports to the dialog on that thread.
            return new Progress<InstallProgress>(dialog.ReportProgress);
        }

        public static InstallProgress Map(string? message, double percent)
        {
            // Thresholds are checked from the highest down. For example, 80 fails >= 85 and passes
            // >= 75, giving Extracting; 20 gives Downloading, and a negative value gives
            // Preparing.
            var stage = percent >= 100
                ? InstallStage.Completed
                : percent >= 95
                    ? InstallStage.Registering
                    : percent >= 85
                        ? InstallStage.Installing
                        : percent >= 75
                            ? InstallStage.Extracting
                            : percent >= 60
                                ? InstallStage.Verifying
                                : percent >= 20
                                    ? InstallStage.Downloading
                                    : InstallStage.Preparing;

            return new InstallProgress
            {
                Stage = stage,
                Percent = Math.Clamp(percent, 0, 100),
                Message = message ?? string.Empty
            };
        }

        private sealed class Detach : IDisposable
        {
            private Action? action;
            public Detach(Action action) { this.action = action; }
            public void Dispose()
            {
                // Clearing the field before invoking makes Dispose run the action at most once, so
                // a second call finds null and does nothing.
                var a = action; action = null;
                a?.Invoke();
            }
        }
    }
}
