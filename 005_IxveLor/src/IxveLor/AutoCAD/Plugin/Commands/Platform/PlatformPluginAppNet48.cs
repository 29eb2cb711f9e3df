/*
 * Acts as the AutoCAD extension application. Initialize preloads shared assemblies, writes startup
 * logs and a banner, and starts the UserPanel process unless a close hold covers this AutoCAD
 * process; it then starts the pipe presence link. Terminate stops theming and that link.
 * TryStartUserPanel is also called on the GGPLATFORM path, so it checks for a running instance
 * before launching.
 */
namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    using System;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using IxveLor.AutoCAD.Plugin.Diagnostics;
    using IxveLor.AutoCAD.Plugin.Resources;
    using System.IO;
    using System.Diagnostics;
    using IxveLor.Infrastructure.Plugin;
    using IxveLor.Infrastructure.Updates;

public class PlatformPluginAppNet48 : IExtensionApplication
    {
        private static bool _initialized;
        private static Process _userPanelProcess;

        public void Initialize()
        {
            // Stops a second Initialize in the same process from repeating startup.
            if (_initialized) return;
            _initialized = true;

            // Preloading runs before anything else so later code finds the shared assemblies
            // loaded; the result is reported only after the banner is written.
            var preloaded = SharedAssemblyPreload.Preload();
            PluginStartupLog.WriteStartupBanner();
            SharedAssemblyPreload.Report(preloaded);
            try
            {
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is { } doc)
                {
                    doc.Editor.WriteMessage("\n========================================\n");
                    doc.Editor.WriteMessage($"  {PluginStrings.Cmd_Loaded}\n");
                    doc.Editor.WriteMessage($"  {PluginStrings.Cmd_Command}: GGPLATFORM\n");
                    doc.Editor.WriteMessage("========================================\n");
                }
                // When a close hold is recorded for this process id, autostart is skipped and only
                // logged, while presence still starts below.
                if (IxveLor.Infrastructure.Updates.PanelCloseHold.HoldsAcad(System.Diagnostics.Process.GetCurrentProcess().Id))
                {
                    PluginStartupLog.Write("USERPANEL autostart held-by-close-hold");
                }
                else
                {
                    TryStartUserPanel();
                }
                // Passes the plugin assembly version, or "unknown" if it has none.
                UserPanelPresenceNet48.Start(typeof(PlatformPluginAppNet48).Assembly.GetName().Version?.ToString() ?? "unknown");
                PluginStartupLog.Write("INITIALIZED tfm=net48");
            }
            catch (Exception ex)
            {
                PluginStartupLog.WriteFailure("Initialize", ex);
            }
        }

        public void Terminate()
        {
            // Presence Stop can block for up to its two-second shutdown budget while
            // unregistering.
            AutoCadColorTheme.StopAll();
            UserPanelPresenceNet48.Stop();
        }

        internal static void TryStartUserPanel()
        {
            try
            {
                // Any process with this name counts as running, so no second copy is launched.
                if (Process.GetProcessesByName("IxveLor.UserPanel").Length != 0)
                {
                    return;
                }
                // The executable is searched for relative to the folder that holds this plugin
                // assembly.
                string installDir = Path.GetDirectoryName(typeof(PlatformPluginAppNet48).Assembly.Location);
                string path = UserPanelPathResolver.Resolve(installDir, false);
                if (path == null)
                {
                    PluginStartupLog.Write($"USERPANEL not-found probedFrom={installDir}");
                    return;
                }
                // The "--hidden" argument and a hidden window style start the panel without
                // showing it.
                _userPanelProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = "--hidden",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Launch failures are only logged, so Initialize and the palette command carry on.
                PluginStartupLog.WriteFailure(nameof(TryStartUserPanel), ex);
            }
        }
    }
}
