/*
 * Installs process-wide handlers that log unhandled exceptions, tagged with the application type
 * and entry-assembly version, and pass each one to the signal store before it is logged. Install
 * takes effect only once per process: it records the type and version, creates the "Crash" logger
 * and subscribes to AppDomain, dispatcher and unobserved-task exceptions. Dispatcher exceptions
 * are handed to CrashDispatcherGuard, which is given callbacks to report non-fatally, log a
 * warning note, show a localized error dialog and list the open windows. Report may run before
 * Install; it then creates the logger itself and uses the default type and version.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
namespace IxveLor.Infrastructure.Wpf
{
    public static class CrashReporter
    {
        /// <summary>
        /// Guards only the check-and-set of _installed; the rest of Install runs outside the lock.
        /// </summary>
        private static readonly object Lock = new object();
        private static bool _installed;
        private static string _appType = "Unknown";
        private static string _version = "0.0.0.0";
        /// <summary>
        /// The lambdas read _appType, _version and _logger only when they are invoked, so they see
        /// the values Install stores later. The note callback creates the logger lazily, the same
        /// way Report does.
        /// </summary>
        private static readonly CrashDispatcherGuard DispatcherGuard = new CrashDispatcherGuard(
            report: (source, exception) => Report(source, exception, isFatal: false),
            note: text => (_logger ?? (_logger = LoggerFactory.Default.CreateLogger("Crash")))
                .Warning($"[{text}] AppType={_appType} Version={_version}", null),
            showDialog: owner => ThemedMessageDialog.Show(
                LocalizationService.Instance["Crash_UnexpectedErrorMessage"],
                LocalizationService.Instance["Crash_UnexpectedErrorTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                owner,
                null,
                null,
                null,
                false),
            windows: () => System.Windows.Application.Current?.Windows?.Cast<Window>().ToList()
                               ?? Enumerable.Empty<Window>(),
            mainWindow: () => System.Windows.Application.Current?.MainWindow);
        /// <summary>
        /// Install, Report and the guard's note callback share this field; whichever runs first
        /// creates the "Crash" logger.
        /// </summary>
        private static ILogger? _logger;
        public static void Install(Application application, string appType)
        {
            // The null check comes before the lock, so a null call throws without using up the
            // one-time install.
            System.ArgumentNullException.ThrowIfNull(application);

            lock (Lock)
            {
                // A second call returns without subscribing again, even with a different appType,
                // so the first caller's settings win.
                if (_installed)
                {
                    return;
                }

                _installed = true;
            }

            if (string.IsNullOrWhiteSpace(appType))
            {
                LogDirectory.DeclareApplication();
            }
            else
            {
                LogDirectory.DeclareApplication(appType);
            }

            // A blank appType is stored as "Unknown" and also selects the parameterless
            // DeclareApplication overload above.
            _appType = string.IsNullOrWhiteSpace(appType) ? "Unknown" : appType;
            _version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(4) ?? "0.0.0.0";
            _logger = LoggerFactory.Default.CreateLogger("Crash");
            System.AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            application.DispatcherUnhandledException += OnDispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            _logger.Info($"CrashReporter installed. AppType={_appType}, Version={_version}");
        }

        public static void Report(string source, System.Exception? exception, bool isFatal = false)
        {
            var logger = _logger ?? (_logger = LoggerFactory.Default.CreateLogger("Crash"));
            var type = exception?.GetType().FullName ?? "<unknown>";
            var message = exception?.Message ?? "<no message>";
            var line = $"[{source}] AppType={_appType} Version={_version} {type}: {message}";
            var window = ActiveWindowName();
            // The window suffix is added only when a window name was found.
            if (!string.IsNullOrEmpty(window))
            {
                line += " · window=" + window;
            }

            // The same observation that the crash log records is also routed
            // into the typed signal store.
            SignalSink.Current.Accept(new SignalDraft("crash", "crash-reporter")
            {
                Summary = line,
                Exception = exception,
                IsFatal = isFatal,
            });
            // The log write runs inside the scope returned by SuppressLoggerFunnel, which is
            // disposed as soon as the write ends.
            using (SignalFunnels.SuppressLoggerFunnel())
            {
                if (isFatal)
                {
                    logger.Critical(line, exception);
                }
                else
                {
                    logger.Error(line, exception);
                }
            }
        }

        private static void OnAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; when it is not, the cast gives null and
            // the line reads "<unknown>: <no message>".
            Report("AppDomain.UnhandledException", e.ExceptionObject as System.Exception, isFatal: true);
        }

        /// <summary>
        /// Picks the first active window and falls back to MainWindow, returning only the window's
        /// type name. Any exception other than out-of-memory or stack overflow yields null, so the
        /// report still goes out.
        /// </summary>
        private static string? ActiveWindowName()
        {
            try
            {
                var application = System.Windows.Application.Current;
                var window = application?.Windows.Cast<Window>().FirstOrDefault(active => active.IsActive)
                             ?? application?.MainWindow;
                return window?.GetType().Name;
            }
            catch (System.Exception ex) when (ex is not System.OutOfMemoryException and not System.StackOverflowException)
            {
                return null;
            }
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            DispatcherGuard.OnDispatcherUnhandledException(sender, e);
        }

        private static void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Report("TaskScheduler.UnobservedTaskException", e.Exception, isFatal: false);
            // The task exception is marked observed only after it has been reported.
            e.SetObserved();
        }
    }
}
