/*
 * Lets a caller proceed only once no host process other than the current one is running. It asks
 * once, requests a graceful close of every other process, then polls every 500 ms until only the
 * own process is left or 10 seconds pass on the injected clock. Anything still running triggers a
 * second confirmation before a forced kill. Process lookup, own id, dialogs, clock, delay and
 * progress reporting are swappable delegates; ForWindow wires the real ones, while the defaults
 * find no processes, so an unconfigured gate returns true at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;
using Syberio.Commands.User.Library;

namespace Syberio.Commands.User.Services
{
    // The backup/restore preflight (P4-2/P4-6), the account library and a product install each need
    // AutoCAD closed (the link's single-shared-asset lock / no foreign reference). One implementation so
    // the messaging, the single prompt and the bounded-then-force close stay consistent everywhere.
    public sealed class AutoCadCloseGate
    {
        private Func<System.Collections.Generic.IReadOnlyList<IAutoCadProcess>> find = () => new List<IAutoCadProcess>();
        private Func<int> selfId = () => -1;
        /// <summary>
        /// The default dialog answers None, which EnsureClosedAsync treats the same as a refusal.
        /// </summary>
        private LibraryDialog dialog = (s, k, b, ico, def) => MessageBoxResult.None;
        private Func<DateTime> now = () => DateTime.Now;
        private Func<int, Task> delay = ms => Task.CompletedTask;
        /// <summary>
        /// May stay null; it is only invoked through a null-conditional call.
        /// </summary>
        private Action<string> setProgress;

        public System.Func<System.Collections.Generic.IReadOnlyList<IAutoCadProcess>> FindHostProcesses { get => find; set => find = value; }
        public System.Func<int> CurrentProcessId { get => selfId; set => selfId = value; }
        public LibraryDialog ShowDialog { get => dialog; set => dialog = value; }
        public System.Func<System.DateTime> Now { get => now; set => now = value; }
        public System.Func<int, System.Threading.Tasks.Task> Delay { get => delay; set => delay = value; }
        public System.Action<string> SetProgress { get => setProgress; set => setProgress = value; }

        public static AutoCadCloseGate ForWindow(System.Action<string> setProgress = null)
        {
            return new AutoCadCloseGate
            {
                FindHostProcesses = () => AutoCadPresence.HostProcesses().Select(d => (IAutoCadProcess)new AutoCadProcess(d)).ToList(),
                CurrentProcessId = () => Process.GetCurrentProcess().Id,
                ShowDialog = (s, k, b, ico, def) => ThemedMessageDialog.Show(s, k, b, ico, null, null, null, null, def),
                Now = () => DateTime.Now,
                Delay = ms => Task.Delay(ms),
                SetProgress = setProgress
            };
        }

        public async Task<bool> EnsureClosedAsync(string productName, string reasonLine, string hintLine)
        {
            if (productName == null)
            {
                throw new ArgumentNullException(nameof(productName));
            }
            // The own id is read once and excluded from every later check, so the current process
            // is never counted, closed or killed.
            var self = CurrentProcessId();
            var others = FindHostProcesses().Where(p => p.Id != self).ToList();
            if (others.Count == 0)
            {
                return true;
            }
            // The prompt is the caller's reason line, a localized count of the other instances,
            // the caller's hint and the close question, joined without separators; any answer
            // other than Yes, including None, returns false with nothing closed.
            if (ShowDialog(reasonLine + LocalizationService.Instance.GetString("UserPanel_MessageBox_AutoCadRunning", others.Count) + hintLine + LocalizationService.Instance["UserPanel_MessageBox_CloseAutoCadQuestion"],
                    LocalizationService.Instance["UserPanel_MessageBox_Question"], MessageBoxButton.YesNo, MessageBoxImage.Warning, false) != MessageBoxResult.Yes)
            {
                return false;
            }
            SetProgress?.Invoke(LocalizationService.Instance["UserPanel_Progress_Closing_AutoCAD"]);
            foreach (var p in others)
            {
                try
                {
                    // The return value is ignored and exceptions are swallowed, so one failing
                    // process does not stop requests to the rest; whether they exited is judged
                    // only by polling.
                    p.CloseMainWindow();
                }
                catch
                {
                }
            }
            // Example: with the clock at T the deadline is T+10s; at 500 ms per delay that allows
            // up to 20 polls before giving up.
            var deadline = Now().AddSeconds(10);
            while (Now() < deadline)
            {
                await Delay(500);
                // All is also true on an empty list, so the loop ends as soon as no foreign
                // process remains.
                if (FindHostProcesses().All(p => p.Id == self))
                {
                    break;
                }
            }
            // Queried again after the loop, whether it broke early or timed out, so this list
            // decides whether the force prompt appears.
            var stillRunning = FindHostProcesses().Where(p => p.Id != self).ToList();
            if (stillRunning.Count > 0)
            {
                var forceYes = ShowDialog(LocalizationService.Instance.GetString("UserPanel_MessageBox_AutoCadStillRunning", stillRunning.Count)
                        + LocalizationService.Instance["UserPanel_MessageBox_ForceQuitWarning"]
                        + LocalizationService.Instance["UserPanel_MessageBox_ForceQuitQuestion"],
                    LocalizationService.Instance["UserPanel_MessageBox_AutoCad"], MessageBoxButton.YesNo, MessageBoxImage.Warning, true);
                // Declining leaves the processes that ignored the close request running and
                // reports false.
                if (forceYes != MessageBoxResult.Yes)
                {
                    return false;
                }
                foreach (var p in stillRunning)
                {
                    try
                    {
                        // Kill failures are swallowed the same way as the close failures.
                        p.Kill();
                    }
                    catch
                    {
                    }
                }
                // After the one-second pause the method returns true without listing the processes
                // again.
                await Delay(1000);
            }
            return true;
        }
    }
}
