using System;
using System.Diagnostics;
using System.Threading;
using Syberio.Commands.Plugin;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>
    /// Finds and starts the user panel (<c>IxveLor.UserPanel.exe</c>) for the .NET 8 edition; the panel counts
    /// as available when its gateway pipe answers.
    /// </summary>
    public static class UserPanelLauncher
    {
        private const int ReadyPollMs = 250;

        public static bool IsUserPanelAvailable() => UserPanelBridge.Instance.IsUserPanelAvailable();

        /// <summary>The panel's executable (registry, Program Files, the plug-in's folder, LocalAppData), or null.</summary>
        public static string? FindUserPanelExePath()
        {
            var pluginDir = Path.GetDirectoryName(typeof(UserPanelLauncher).Assembly.Location) ?? AppContext.BaseDirectory;
            return UserPanelPathResolver.Resolve(pluginDir);
        }

        /// <summary>
        /// Starts the panel with its window hidden; with <paramref name="waitForReady"/>, true only once its
        /// gateway answers within <paramref name="maxWaitTime"/>.
        /// </summary>
        public static bool LaunchHidden(bool waitForReady, TimeSpan maxWaitTime)
        {
            if (!Start("--hidden", hidden: true)) return false;
            if (!waitForReady) return true;

            var deadline = DateTime.UtcNow + maxWaitTime;
            while (DateTime.UtcNow < deadline)
            {
                if (IsUserPanelAvailable()) return true;
                Thread.Sleep(ReadyPollMs);
            }
            return false;
        }

        /// <summary>Shows the panel: a running panel is asked for its window, otherwise it is started visible.</summary>
        public static void Open()
        {
            if (IsUserPanelAvailable() && UserPanelBridge.Instance.RequestShowWindow()) return;
            Start(string.Empty, hidden: false);
        }

        private static bool Start(string arguments, bool hidden)
        {
            var exePath = FindUserPanelExePath();
            if (string.IsNullOrEmpty(exePath)) return false;
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = arguments,
                    WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                    UseShellExecute = true
                });
                return process != null;
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(UserPanelLauncher) + "." + nameof(Start));
                return false;
            }
        }
    }
}
