using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.CloudSettings;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.Infrastructure.Updates;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Views;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.User
{
    /// <summary>
    /// Главный класс приложения панели "Панель пользователя".
    /// Управляет жизненным циклом приложения, инициализацией сервисов
    /// и главным окном.
    /// </summary>
    public partial class UserApp : System.Windows.Application
    {
        /// <summary>
        /// Однократный захват уведомления «войдите в аккаунт».
        /// </summary>
        private readonly SignInNotice _signInNotice = new SignInNotice();

        private static LocalizationService Loc => LocalizationService.Instance;

        // Уникальный идентификатор мьютекса для предотвращения запуска нескольких экземпляров
        private static readonly string SingleInstanceMutexName = "IxveLor.UserPanel.SingleInstance" + IxveLor.Infrastructure.SharedSettings.SharedPaths.InstanceSuffix;
        // Pipe привязан к сессии — networkService-хост AutoCAD сессии 0
        // не достучится в Local-pipe, созданный пользователем в своей сессии
        private static readonly string InstanceCommandPipeName = InstanceCommandListener.PipeNameForCurrentSession(
            "IxveLor.UserPanel.InstanceCommand", IxveLor.Infrastructure.SharedSettings.SharedPaths.InstanceSuffix);

        // Машинная базовая линия аптайма. Синглтон процесса —
        // в каждом запуске панели своя, она же пишет состояние на диск.
        private static readonly Lazy<IxveLor.Infrastructure.Licensing.TimeManipulationGuard> MachineClockGuard =
            new Lazy<IxveLor.Infrastructure.Licensing.TimeManipulationGuard>(
                () => new IxveLor.Infrastructure.Licensing.TimeManipulationGuard());

        // Вопрос о загрузке из %ProgramData% — не больше одного на экране.
        private static readonly IxveLor.Infrastructure.Plugin.AcadScanAskGate AcadScanAsk =
            new IxveLor.Infrastructure.Plugin.AcadScanAskGate();

        // О чём в этом запуске уже спрашивали или уведомляли.
        private static readonly IxveLor.Infrastructure.Plugin.AcadScanSurfaceMemory AcadScanSurfaced =
            new IxveLor.Infrastructure.Plugin.AcadScanSurfaceMemory();

        /// <summary>
        /// Вызывается при запуске приложения.
        /// Обрабатывает аргументы командной строки, инициализирует сервисы
        /// и отображает главное окно.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Base startup runs first so the application object is fully set up even on the two
            // command-line paths below, which never reach the normal startup sequence.
            base.OnStartup(e);

            // Smoke-test вызывается установщиком после установки — без UI,
            // полный проход AppBootstrapper.Initialize под теми же токенами целостности
            if (e.Args.Length > 0 &&
                string.Equals(e.Args[0], "--smoke-test", StringComparison.OrdinalIgnoreCase))
            {
                // The smoke test ends the process itself through Environment.Exit, so the return
                // that follows only matters if that call ever stops terminating.
                RunSmokeTest();
                return;
            }

            // Откат установщика вызывает панель для боевой зачистки своей подачи.
            if (e.Args.Length > 0 &&
                string.Equals(e.Args[0], "--uninstall-cleanup-autoload", StringComparison.OrdinalIgnoreCase))
            {
                // The cleanup path also ends with Environment.Exit(0), so no mutex, listener,
                // crash reporter or bootstrapper is set up for this run.
                RunUninstallCleanupAutoload(e.Args);
                return;
            }

            // The crash reporter is installed only after the two headless paths, so a crash during
            // the smoke test or the autoload cleanup is reported through their own exit handling
            // and not through this reporter.
            CrashReporter.Install(this, "User");
            IpcDiagLog.Write($"UserApp.OnStartup: args=[{string.Join(" ", e.Args)}]");

            // Log retention runs before the single-instance check, so a duplicate launch that
            // exits at once still trims the logs.
            IxveLor.Infrastructure.Logging.LogRetention.RunOnce();

            // Any exception from here to the end of startup becomes an error box followed by
            // Shutdown, so the process never stays alive half-initialised with no window and no
            // tray.
            try
            {
                // Обработка аргументов командной строки
                if (ParseCommandLineArgs(e.Args))
                {
                    return;
                }

                // Single-instance check
                _singleInstanceMutex = new Mutex(false, SingleInstanceMutexName);
                // The mutex is created without initial ownership and then probed with a zero
                // timeout, so a second launch never blocks waiting for the first one to exit.
                var isFirstInstance = false;
                try
                {
                    // WaitOne(0) returns true only when this process now owns the mutex. The same
                    // thread must later call ReleaseMutex, otherwise it throws.
                    isFirstInstance = _singleInstanceMutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // Другой процесс умер, не освободив мьютекс (например, краш).
                    // Мы формально становимся новым владельцем.
                    IpcDiagLog.Write("UserApp.OnStartup: acquired abandoned mutex");
                    // An abandoned mutex is still acquired by this thread, so treating it as a
                    // first instance lets the panel start again after a crash instead of refusing
                    // forever.
                    isFirstInstance = true;
                }

                // A duplicate process only forwards its arguments and exits. It performs no
                // startup work, so two processes never edit the same manifests or registry entries
                // at the same time.
                if (!isFirstInstance)
                {
                    // Сигнализация о новом запуске — просто активируем окно.
                    // Это процесс-дубликат, его AppBootstrapper.Initialize, зачистка
                    // автозагрузки AutoCAD и выравнивание доверенных путей НЕ выполняются вовсе,
                    // хотя живой экземпляр их больше не делает (иначе межпроцессная гонка
                    // накладывает разные VersionId на один манифест).
                    IpcDiagLog.Write("UserApp.OnStartup: ВТОРОЙ ЭКЗЕМПЛЯР — mutex занят другим процессом. " +
                        "Стартовая работа ЭТИМ процессом НЕ ВЫПОЛНЯЕТСЯ, включая правку доверенных путей AutoCAD");
                    // Сбой доставки команды раньше глотался пустым catch — второй
                    // экземпляр тихо уходил, хоть у второго запуска панели свой VersionID.
                    var delivered = SendCommandToExistingInstance(e.Args);
                    // The result is only logged. The duplicate shuts down either way, and the user
                    // was already warned inside SendCommandToExistingInstance when that was
                    // needed.
                    IpcDiagLog.Write(delivered
                        ? "UserApp.OnStartup: аргументы переданы работающему экземпляру"
                        : "UserApp.OnStartup: аргументы НЕ переданы — канал работающего экземпляра не ответил (LGC-1487)");
                    // Shutdown without an exit code gives exit code 0, so the installer or shell
                    // sees a normal finish even when delivery failed.
                    Shutdown();
                    return;
                }

                // Слушатель команд для single-instance
                StartInstanceCommandListener();

                _startupUri = e.Args.FirstOrDefault(a => a.StartsWith("ixvelor://"));
                IpcDiagLog.Write($"UserApp.OnStartup: startupUri={_startupUri ?? "(none)"} hidden={_isHiddenMode}");

                // Инициализация сервисов
                AppBootstrapper.Initialize(AppType.User);
                // Every later startup step resolves services from the bootstrapper, so none of
                // them may be moved above this line.
                IpcDiagLog.Write("UserApp.OnStartup: AppBootstrapper.Initialize done");
                // The EULA gate before a download: the backend over the registered clients, the WPF prompt.
                IxveLor.Infrastructure.Legal.ProductAgreementGate.Current = new(AppBootstrapper.GetService<IxveLor.Infrastructure.Legal.IProductAgreementBackend>(), new ProductAgreementWpfPrompt());

                // Уведомление об обновлении «Перезапустить» закрывает панель штатно —
                // а закрывшись, снимает корень продуктов из страховочной памяти.
                UpdateNotificationDialog.PanelExitHandler = PerformShutdown;
                // PanelCloseHold is cleared only after the exit handler is installed, so an update
                // restart that follows always goes through PerformShutdown.
                PanelCloseHold.Clear();

                // Панель — единственный писатель корня «IxveLor Platform» и
                // PackageContents.xml по контракту панели (`PluginInstaller.RemoveLegacyBundleAsync`):
                // после миграции 0.8.7 обязана сама убирать наследие 0.8.6 до первой
                // установки. Собранный бандл платформы панель не включает — поэтому
                // reconcile (тихое удаление содержимого и PackageContents.xml всем
                // активным профилям автозагрузки AutoCAD) здесь безопасен. Idempotent.
                RemoveLegacyPlatformBundle();

                // Прерванное обновление не оставляет продукт мёртвым навсегда.
                RecoverInterruptedBundleUpdates();

                // Один раз поднять разложение продуктов на своё: под IxveLor\.
                // Запуск ждёт завершения; ожидание идёт в пуле, без захваченного
                // контекста UI-потока. Любой сбой уходит в журнал.
                Task.Run(async () => { await MigrateProductBundlesAsync(); })
                    .GetAwaiter().GetResult();

                // Справка 0.8.7 ещё недели после обновления оставляет панели автозагрузку. Не для текущего корня и не для продуктов ангара.
                SweepDeadPlatformAutoloadRecords();

                // Единственный писатель указателя на панель — чтобы плагин мог
                // открыть её после чужого перехвата протокола (цикл-4).
                var advertised = IxveLor.Infrastructure.Plugin.UserPanelSelfRegistration.Advertise();
                // A null result is logged as "not written" and is not treated as a failure, so the
                // panel still starts.
                IpcDiagLog.Write("UserApp.OnStartup: LGC-671 указатель на панель = " + (advertised ?? "(не записан)"));

                // Реестр AutoCAD доверяет бандлу платформы IxveLor.bundle только там,
                // куда его записал установщик. Каждый запуск панели сверяет это с
                // фактическим Stage, внося только расхождения, и возвращает их список,
                // чтобы панель снаружи показала плашку «Перезапустите AutoCAD».
                EnsureAutoCadTrustsPlatformBundle();

                // Темы и SDK Gateway запускаются до модального входа, чтобы плагин
                // AutoCAD мог обнаружить панель даже пока пользователь не вошел в
                // аккаунт или не выбрал, продолжать ли ее работу из активного трея.
                ThemeService.Instance.Initialize(AccentPalette.User);
                // The theme and language chosen in the settings apply from the start, not only once
                // they are switched again.
                var userSettings = IxveLor.Infrastructure.Configuration.UserSettingsStorage.Instance.GetSettings();
                ThemeService.Instance.SwitchTheme(userSettings.Theme);
                LocalizationService.Instance.SetCulture(userSettings.Language == IxveLor.Infrastructure.Configuration.AppLanguage.English ? "en-US" : "ru-RU");
                // The gateway and update checker start before auto-login, so plugins can find the
                // panel while the sign-in attempt is still running or failing.
                InitializeSdkGateway();
                // StartUpdateChecker returns without starting anything if either the update API
                // client or the manifest key cache is missing.
                StartUpdateChecker();

                // Окно запуска держится до окончания автовхода; в скрытом режиме не показывается.
                if (!_isHiddenMode)
                {
                    // The startup window is created only when not in hidden mode.
                    // CloseStartupWindow copes with it being null.
                    _startupWindow = new StartupWindow();
                    ThemeService.Instance.ApplyTheme(_startupWindow, AccentPalette.User);
                    _startupWindow.Show();
                }

                // Background priority lets OnStartup return and the startup window render before
                // auto-login begins. The task is discarded on purpose because
                // ContinueStartupAfterAutoLoginAsync catches its own exceptions.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Exceptions are handled inside the method, so the discarded task does not
                    // raise an unobserved-task error.
                    _ = ContinueStartupAfterAutoLoginAsync();
                }));
            }
            catch (Exception ex)
            {
                // An exception here leaves the mutex held. Shutdown still ends the process, and
                // the operating system then releases the mutex as abandoned, which the next launch
                // handles.
                FailureFunnel.Record(ex, "OnStartup");
                IpcDiagLog.Write(ex, "UserApp.OnStartup: fatal error");
                MessageBox.Show(
                    Loc.GetString("Panel_CriticalInitErrorFmt", ex.Message),
                    Loc["Common_Error"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Shutdown is called after the modal box returns, so the user sees the error
                // before the process ends.
                Shutdown();
            }
        }

        /// <summary>
        /// Продолжение запуска после попытки автовхода: трей, главное окно
        /// или скрытый режим, затем фоновые проверки.
        /// </summary>
        private async Task ContinueStartupAfterAutoLoginAsync()
        {
            // The outer try covers the UI work that runs after auto-login. Any failure closes the
            // startup window and shuts the app down with an error box.
            try
            {
                // Assigned inside the inner try; the finally block does not read it, so it is
                // definitely assigned whenever the code after that block runs.
                bool isAutoLoginSuccess;
                // The inner try/finally exists only so that MarkSettled runs on both success and
                // exception; any exception still reaches the outer catch.
                try
                {
                    // The diagnostics variant already catches its own exceptions and returns
                    // false, so in practice only PanelStartupGate ever rethrows here.
                    isAutoLoginSuccess = await TryAutoLoginWithDiagnosticsAsync();
                }
                finally
                {
                    // Стол всегда закрывается — и когда попытка входа
                    // не удалась, и когда она завершилась исключением.
                    PanelStartupGate.Default.MarkSettled();
                }
                // The result is only logged; both branches below go on the same way whether or not
                // sign-in worked.
                IpcDiagLog.Write($"UserApp.OnStartup: TryAutoLogin result={isAutoLoginSuccess}");

                // The tray must exist before the restart warning and the deferred notices, because
                // those only show when _trayIcon is not null.
                InitializeTrayIcon();

                // Автозагрузка AutoCAD трактует недоверенный путь как отказ загрузки;
                // обновивший DLL плагин действует не раньше, чем AutoCAD читает свежий список доверенных путей.
                if (_trustedPathRestartNeeded)
                {
                    // The flag was set earlier during startup by
                    // EnsureAutoCadTrustsPlatformBundle, which runs before the tray exists, so the
                    // warning has to be raised here.
                    var loc = LocalizationService.Instance;
                    _trayIcon?.ShowNotification(
                        loc["TrustedPath_RestartRequiredTitle"],
                        loc["TrustedPath_RestartRequiredMessage"],
                        TrayNotificationIcon.Warning);
                }

                // In hidden mode there is no window at all. The lifetime object decides when the
                // process exits.
                if (_isHiddenMode)
                {
                    // В скрытом режиме окно входа не показывается, но сессию оставить
                    // нельзя — участник мог сам выйти в закрытой копии; панель обязана уйти,
                    // а не жить до перезагрузки на токенах закрытого аккаунта.
                    StartHiddenPanelLifetime();
                }
                else
                {
                    // Окно запуска закрывается, затем показывается главное окно.
                    CloseStartupWindow();

                    // The startup window is closed before the main window is created, so two
                    // windows are never up at once.
                    ShowMainWindow();
                }

                // Marks startup readiness even when auto-login failed. "Ready" means the UI is up,
                // not that a user is signed in.
                StartupTrace.RecordReady("User");
                // Asking is allowed only when a window is shown. In hidden mode the scan can at
                // most queue a tray notice.
                CheckAcadProgramDataScanInBackground(!_isHiddenMode);

                // Плагин мог записать регистрацию позже, чем панель ожидала
                // ревизию владельца (особенно скрытый запуск), или увидел нашу запись
                // из здания и заявил искусственную версию. Каждую первую реакцию
                // перепроверяем каталог Autodesk.
                PluginConnectionManager.Instance.PluginRegistered += OnPluginRegisteredRecheckAcadScan;
                // The subscription is added only after the first scan is queued, so a registration
                // that arrives during startup triggers only the cheap recheck.
                CheckInstallationIntegrityInBackground(!_isHiddenMode);
            }
            catch (Exception ex)
            {
                // Only failures in UI setup reach here, because auto-login failures are already
                // turned into false before this point.
                FailureFunnel.Record(ex, "ContinueStartupAfterAutoLoginAsync");
                // The startup window is closed before the message box, so the error does not sit
                // behind a splash screen.
                CloseStartupWindow();
                IpcDiagLog.Write(ex, "UserApp.ContinueStartupAfterAutoLoginAsync: fatal error");
                MessageBox.Show(
                    Loc.GetString("Panel_CriticalInitErrorFmt", ex.Message),
                    Loc["Common_Error"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // The exception handler only shows the error box and shuts down. The mutex and
                // gateway are left to OnExit.
                Shutdown();
            }
        }

        /// <summary>
        /// Closing the startup window clears the field before calling Close, so a second call,
        /// including a re-entrant one raised during Close, is a no-op.
        /// </summary>
        private void CloseStartupWindow()
        {
            if (_startupWindow == null)
            {
                return;
            }

            // The window is copied to a local and the field cleared first, so handlers raised by
            // Close cannot close it a second time.
            var window = _startupWindow;
            _startupWindow = null;
            window.Close();
        }

        /// <summary>
        /// Проверка после установки: без UI проходит AppBootstrapper.Initialize, поднимает
        /// SDK Gateway и проверяет рукопожатие по named pipe. Код выхода 0 — успех, 2 — сбой.
        /// </summary>
        private void RunSmokeTest()
        {
            try
            {
                // All three handlers call Environment.Exit, so the first fault seen ends the run
                // with code 2 and no further cleanup runs.
                AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
                {
                    // Only the exception type name is recorded, never the message.
                    SmokeExit(2, "unhandled: " + ((ex.ExceptionObject as Exception)?.GetType().Name ?? "unknown"));
                };
                Dispatcher.UnhandledException += (s, ex) =>
                {
                    // Handled is set to true so WPF does not also show its own crash handling
                    // before Environment.Exit ends the process.
                    ex.Handled = true;
                    SmokeExit(2, "dispatcher: " + ex.Exception.GetType().Name);
                };
                TaskScheduler.UnobservedTaskException += (s, ex) =>
                {
                    // SetObserved keeps the runtime from escalating the exception, so the exit
                    // code stays under the smoke test's control.
                    ex.SetObserved();
                    SmokeExit(2, "unobserved task exception");
                };

                // Сторож: проверка обязана уложиться в 10 с.
                var watchdog = new Timer(_ => SmokeExit(2, "watchdog: 10s без завершения"), null, 10000, Timeout.Infinite);

                // The smoke test goes through the same bootstrap as a normal launch, so any
                // failure in it shows up here as a failed smoke test.
                AppBootstrapper.Initialize(AppType.User);
                // The gate is settled at once because no auto-login runs in a smoke test. Code
                // waiting on the gate would otherwise hang until the watchdog fires.
                PanelStartupGate.Default.MarkSettled();

                // Uses the same fallback as InitializeSdkGateway: if either client is missing from
                // the container, both are rebuilt over one shared HTTP client.
                var catalogApi = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.CatalogApiClient>();
                var licenseApi = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.LicenseApiClient>();
                if (catalogApi == null || licenseApi == null)
                {
                    var appSettings = IxveLor.Infrastructure.SharedSettings.SharedSettingsManager.GetSettings();
                    var baseUrl = appSettings.ApiBaseUrl;
                    var httpClient = new IxveLor.Infrastructure.ApiClient.IxveLorApiClient(new IxveLor.Infrastructure.ApiClient.ApiClientConfiguration
                    {
                        BaseUrl = baseUrl,
                        TimeoutSeconds = appSettings.ApiTimeoutSeconds
                    });
                    catalogApi = new IxveLor.Infrastructure.ApiClient.CatalogApiClient(httpClient);
                    licenseApi = new IxveLor.Infrastructure.ApiClient.LicenseApiClient(httpClient);
                }

                var logger = IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("SdkGateway.Smoke");
                IxveLor.Infrastructure.Licensing.ILicenseCache licenseCache =
                    AppBootstrapper.TryGetService<IxveLor.Infrastructure.Licensing.AccountScopedLicenseCache>()
                    ?? new IxveLor.Infrastructure.Licensing.AccountScopedLicenseCache(
                        logger, IxveLor.Infrastructure.Security.CurrentUserContext.Current.AccountId);
                // The resolver shares the process-wide clock guard, so the smoke run and a normal
                // run use the same baseline on disk.
                var licenseResolver = new IxveLor.Infrastructure.Licensing.ProductKeyResolver(
                    licenseApi, licenseCache, logger, MachineClockGuard.Value);

                // Only the services a handshake needs are wired. Lease, installer, cache and
                // signer are null here, so a request that reached those paths would not behave as
                // it does in a normal run.
                var gateway = new SdkGatewayService(new SdkRequestHandler(
                    licenseCache: licenseCache,
                    leaseService: null,
                    offlineModeService: null,
                    licenseResolver: licenseResolver,
                    catalogClient: catalogApi,
                    pluginInstaller: null,
                    catalogCache: null,
                    resultSigner: null,
                    licenseClient: licenseApi));
                // The gateway listens on the shared pipe name, so a smoke test run while a panel
                // is already serving that pipe can fail to take it.
                gateway.Start();

                // Рукопожатие: клиент должен подключиться к каналу шлюза за 5 с.
                var handshakeOk = Task.Run(() =>
                {
                    // "." means the local machine, so the check uses the same pipe a plugin on
                    // this machine would connect to.
                    using (var pipe = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut))
                    {
                        // Connect(5000) throws on timeout. The outer Wait(5000) returns false
                        // first or at about the same time, and that is what marks the failure; any
                        // faulted task is left unobserved.
                        pipe.Connect(5000);
                    }
                }).Wait(5000);

                // The stop is awaited synchronously so the pipe is closed before the process
                // reports its result.
                gateway.StopAsync().GetAwaiter().GetResult();
                gateway.Dispose();
                AppBootstrapper.Shutdown();
                // The watchdog is disposed only after teardown, so a hang during shutdown still
                // ends the run with code 2 after 10 s.
                watchdog.Dispose();

                if (handshakeOk)
                {
                    SmokeExit(0, "handshake ok");
                }
                else
                {
                    SmokeExit(2, "named pipe handshake не состоялся за 5 с");
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown before the watchdog exists also end up here with code 2.
                SmokeExit(2, ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void SmokeExit(int exitCode, string reason)
        {
            // The exit reason is written out before Environment.Exit, because nothing runs after
            // that call.
            StartupTrace.RecordExit("User.SmokeTest", exitCode, reason);
            // Environment.Exit skips OnExit, so the mutex is never taken and never released in
            // this mode.
            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Снимает записи автозагрузки платформы; записи продуктов снимаются
        /// только при удалении, а не при обновлении поверх. Процесс завершается кодом 0.
        /// </summary>
        private static void RunUninstallCleanupAutoload(string[] args)
        {
            // The probe is taken before the removal runs, so whether this is an uninstall or an
            // upgrade is decided from the state as it was on arrival.
            var probe = IxveLor.Infrastructure.Plugin.AutoCadAutoloadRecords.ProbeUninstallCleanup(args);
            // Every message is prefixed so these lines can be picked out of the shared diagnostic
            // log.
            Action<string> log = msg => IpcDiagLog.Write("[UninstallCleanupAutoload] " + msg);
            try
            {
                // Platform entries are always removed, whether uninstalling or upgrading. The
                // predicate that returns false keeps nothing.
                IxveLor.Infrastructure.Plugin.AutoCadAutoloadRecords.RemoveForApps(
                    new[] { "IxveLor Platform" },
                    _ => false,
                    log);

                // Product autoload entries are removed only on a real uninstall. On an upgrade
                // over the top, the new package still needs them.
                if (probe == IxveLor.Infrastructure.Plugin.AutoCadAutoloadRecords.UninstallCleanupProbe.CleanUninstall)
                {
                    // The list of our bundle folders comes from the installed-products state file,
                    // so a missing or unreadable file removes fewer entries, not more.
                    IxveLor.Infrastructure.Plugin.AutoCadAutoloadRecords.RemoveRecordsOfOurBundles(
                        IxveLor.Infrastructure.Installation.OwnBundleFolders.FromStateFile(
                            IxveLor.Infrastructure.Installation.InstalledProductsStateService.DefaultStatePath, log),
                        log);
                }
                else if (probe == IxveLor.Infrastructure.Plugin.AutoCadAutoloadRecords.UninstallCleanupProbe.Upgrade)
                {
                    IpcDiagLog.Write("[UninstallCleanupAutoload] обновление поверх (LGC-1245/LGC-819) — записи автозагрузки продуктов не снимаются");
                }
                else
                {
                    // Any probe value other than the two above, including an older package's
                    // command line, is treated like an upgrade and leaves product entries in
                    // place.
                    IpcDiagLog.Write("[UninstallCleanupAutoload] ключ upgrade-in-progress отсутствует — командная строка старого пакета (LGC-1245): записи автозагрузки продуктов не снимаются");
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "RunUninstallCleanupAutoload");
                IpcDiagLog.Write("[UninstallCleanupAutoload] исключение: " + ex.GetType().Name + ": " + ex.Message);
            }

            // The exit code is always 0, even after an exception, so a rollback in the installer
            // is never blocked by this cleanup.
            Environment.Exit(0);
        }

        /// <summary>
        /// Разбирает аргументы командной строки.
        /// </summary>
        /// <returns>True when the launch only registers the protocol or exits silently, so
        /// OnStartup returns at once.</returns>
        private bool ParseCommandLineArgs(string[] args)
        {
            foreach (var arg in args)
            {
                // Each argument is matched in lower case, so for example "--HIDDEN" also selects
                // hidden mode.
                switch (arg.ToLowerInvariant())
                {
                    case "--hidden":
                    case "-h":
                        // Hidden mode is only recorded here. It takes effect later, in the startup
                        // window and tray logic.
                        _isHiddenMode = true;
                        break;
                    // These flags come from AutoCAD launches and need no handling here. Listing
                    // them keeps that intent visible.
                    case "--autocad-mode":
                    case "--sdk-gateway":
                        // Признаки запуска из AutoCAD — отдельной обработки не требуют.
                        break;
                    case "--register-protocol":
                        // RegisterUriProtocolAndExit calls Shutdown(0), but Shutdown does not stop
                        // OnStartup; the true returned below makes OnStartup return.
                        RegisterUriProtocolAndExit();
                        // The return leaves the parsing loop; OnStartup then returns before the
                        // mutex check.
                        return true;
                    case "--silent":
                    case "/silent":
                        // Same as --register-protocol: Shutdown(0) only requests an exit, so the
                        // true returned below makes OnStartup return.
                        Shutdown(0);
                        // The return stops parsing the remaining arguments; OnStartup then
                        // returns.
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Must run only in the first instance, after the mutex is taken, so a single listener per
        /// session owns the pipe name.
        /// </summary>
        private void StartInstanceCommandListener()
        {
            // The pipe name includes the session and instance suffix, so panels in different
            // sessions and installs never receive each other's commands.
            _instanceCommandListener = new InstanceCommandListener(InstanceCommandPipeName);
            _instanceCommandListener.CommandReceived += OnInstanceCommandReceived;
            // Commands can arrive before AppBootstrapper.Initialize completes. The handler only
            // queues work on the dispatcher, which does not run it until startup returns.
            _instanceCommandListener.Start();
        }

        /// <summary>
        /// Команда от второго экземпляра: показать, перейти, скрыть.
        /// </summary>
        private void OnInstanceCommandReceived(object? sender, InstanceCommand command)
        {
            // The listener raises this event off the UI thread, so all window work is moved onto
            // the dispatcher.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                // A null Action falls to the default case and shows the window.
                switch (command.Action?.ToLowerInvariant())
                {
                    case "show":
                        await ShowWindowFromBackgroundAsync();
                        break;
                    case "navigate":
                        // The window is shown first so HandleUri has a window to navigate;
                        // otherwise the link would be deferred again.
                        await ShowWindowFromBackgroundAsync();
                        if (!string.IsNullOrEmpty(command.NavigateTo))
                        {
                            // The prefix stripped by the sender is put back, so HandleUri parses a
                            // forwarded link the same way as a start-up link.
                            HandleUri("ixvelor://" + command.NavigateTo);
                        }
                        break;
                    case "hide":
                        HideToBackground();
                        break;
                    // A hidden relaunch asks for nothing. It only confirms the panel is alive.
                    case "noop":
                        break;
                    default:
                        // Unknown actions show the window, so a newer sender's command still
                        // brings the panel forward.
                        await ShowWindowFromBackgroundAsync();
                        break;
                }
            });
        }

        /// <summary>
        /// Передаёт аргументы второго запуска работающему экземпляру.
        /// </summary>
        /// <returns>True, если команда доставлена.</returns>
        private bool SendCommandToExistingInstance(string[] args)
        {
            // Each second launch maps to exactly one command: a link beats --hidden, and --hidden
            // beats a plain show.
            var command = new InstanceCommand();
            // The scheme match is case-sensitive; a link with a different-case scheme falls back
            // to "show".
            var uri = args.FirstOrDefault(a => a.StartsWith("ixvelor://"));
            if (!string.IsNullOrEmpty(uri))
            {
                command.Action = "navigate";
                command.NavigateTo = uri.Substring("ixvelor://".Length).TrimEnd('/');
            }
            else if (args.Contains("--hidden") || args.Contains("-h"))
            {
                command.Action = "noop";
            }
            else
            {
                command.Action = "show";
            }

            // DeliveryWait bounds how long the duplicate waits for the running instance before
            // giving up.
            var delivered = InstanceCommandListener.TrySend(InstanceCommandPipeName, command, InstanceCommandListener.DeliveryWait);
            // A failed noop is silent, because a hidden relaunch had nothing to show the user.
            if (!delivered && command.Action != "noop")
            {
                MessageBox.Show(
                    Loc["Panel_SecondLaunchNotDelivered"],
                    Loc["Common_Warning"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            // The return value is only logged by the caller. The duplicate exits whatever happens.
            return delivered;
        }

        /// <summary>
        /// Set once in OnStartup and replayed by every ShowMainWindow call, so every window the app
        /// creates navigates to the start link again.
        /// </summary>
        private string? _startupUri;

        // Навигация от второго экземпляра, пришедшая до создания окна
        // (быстрый клик в `Licenses.Central`, пока `UserWindow` ещё не построен),
        // не теряется, а проигрывается, как только окно появится — вместе с
        // `_startupUri`, который иначе был бы единственным каналом.
        private string? _pendingDeepLink;
        /// <summary>
        /// Cleared by the Closed handler. Many code paths treat null as "no window yet" and defer
        /// or recreate accordingly.
        /// </summary>
        private Syberio.Commands.User.UserWindow? _mainWindow;
        private StartupWindow? _startupWindow;
        private SdkGatewayService? _sdkGateway;
        private SdkRequestHandler? _sdkRequestHandler;

        /// <summary>
        /// Облачная синхронизация динамических настроек продуктов
        /// (HASH + REV +1). Стартует один раз, после того как окно и шлюз
        /// инициализированы — она зависит и от API-клиента, и от обработчика
        /// обратных вызовов.
        /// </summary>
        private CloudSettingsSyncService? _cloudSettingsSync;

        /// <summary>
        /// Телеметрия использования команд — сборщик в jobs-трее SDK-плагина,
        /// выгрузка здесь: панель единственная держит сессию SDK-gateway.
        /// </summary>
        private IxveLor.Infrastructure.Telemetry.TelemetrySyncHost? _telemetrySync;

        /// <summary>Сессия отклонена не в окне, которого нет, — выход целиком.</summary>
        private IxveLor.Infrastructure.Auth.HiddenPanelSessionEnd? _hiddenSessionEnd;

        /// <summary>
        /// Null until auto-login completes. Notices raised before then are kept in the *NotShown
        /// flags.
        /// </summary>
        private TrayIconService? _trayIcon;
        private bool _isHiddenMode;
        /// <summary>
        /// Set only by EnsureAutoCadTrustsPlatformBundle; read once after the tray is created.
        /// </summary>
        private bool _trustedPathRestartNeeded;

        /// <summary>Обещание жить ровно дотех пор, пока работают продукты.</summary>
        private HiddenPanelLifetime? _hiddenLifetime;
        /// <summary>
        /// Registered as a shared instance in the global container, and disposed in OnExit.
        /// </summary>
        private AppUpdateChecker? _updateChecker;
        /// <summary>
        /// Set before shutdown so OnMainWindowClosing lets the window close instead of hiding it.
        /// </summary>
        private bool _isExiting;
        /// <summary>
        /// Held for the whole process lifetime. Released by whichever of PerformShutdown and OnExit
        /// runs first; the second release throws and is caught.
        /// </summary>
        private System.Threading.Mutex? _singleInstanceMutex;
        private IxveLor.Infrastructure.SdkGateway.InstanceCommandListener? _instanceCommandListener;

        /// <summary>
        /// Строгий результат шлюза мог сообщиться после того,
        /// как трей уже свернулся в меню закрытия, — показ сдерживает, не теряя.
        /// </summary>
        private bool _takeoverRefusedNotShown;

        /// <summary>
        /// Read only by ShowTakeoverRefusedNotice; written on the UI thread before any show or
        /// deferral.
        /// </summary>
        private StaleOwnerVerdict _takeoverRefusedVerdict;

        /// <summary>
        /// Уведомление, рождённое в фоновой задаче, которой больше нет
        /// (panel_closed). Трей сворачивается — в закрытии напоминание осиротело бы,
        /// которого уже не держит память следующего запуска. Держится до первого
        /// сворачивания
        /// </summary>
        private bool _acadScanNoticePending;

        /// <summary>Уведомление поставлено, пока трея ещё не было, — показать при его создании.</summary>
        private bool _acadScanNoticeNotShown;

        /// <summary>
        /// Перечень версий AutoCAD по их отображаемым именам.
        /// </summary>
        private static string FormatAcadVersions(IReadOnlyList<string> series)
        {
            // A code with no display name still shows up, as a localised "unknown version" string
            // containing the raw code.
            var names = series.Select(code =>
                IxveLor.Infrastructure.Diagnostics.AutoCadSeries.TryGetDisplayName(code, out var name)
                    ? name : Loc.GetString("Settings_AcadScan_UnknownVersion", code));
            // An empty list produces an empty string.
            return string.Join(", ", names);
        }

        /// <summary>
        /// В окне видны все непокрытые продукты; служебная версия ей
        /// омрачает, не уточняет — ведущее имя «Панель IxveLor» уже есть в строке.
        /// </summary>
        private static string FormatAcadMissing(IxveLor.Infrastructure.Plugin.AcadScanPromptDecision decision)
        {
            // Series from the gap list come first and uncovered product names follow, skipping any
            // name already present, compared case-insensitively.
            var names = new List<string>();
            foreach (var code in decision.GapSeries)
            {
                names.Add(IxveLor.Infrastructure.Diagnostics.AutoCadSeries.TryGetDisplayName(code, out var name)
                    ? name : Loc.GetString("Settings_AcadScan_UnknownVersion", code));
            }
            foreach (var uncovered in decision.UncoveredNames)
            {
                if (!names.Contains(uncovered, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(uncovered);
                }
            }
            // With neither gaps nor uncovered names, it falls back to the full series list, so the
            // title always names something when the decision has series.
            if (names.Count <= 0)
            {
                return FormatAcadVersions(decision.Series);
            }
            return string.Join(", ", names);
        }

        /// <summary>
        /// Окно спрашивает о версии, у которой нет ни целей, ни просьбы снять и
        /// чей отказ сейчас неизвестен. Спрашивается настройка, не повторяется
        /// то, о чём спрашивали. До ответа процесса записи нет.
        /// </summary>
        private static void AskAboutAcadProgramDataScan(
            IxveLor.Infrastructure.Plugin.AcadProgramDataScan.Reading scan,
            IxveLor.Infrastructure.Plugin.AcadScanUserChoiceReader.Reading choice)
        {
            // The decision is recomputed here rather than passed in, so it reflects the elevation
            // refusals recorded since the background read.
            var decision = IxveLor.Infrastructure.Plugin.AcadScanPrompt.Decide(
                scan, choice, IxveLor.Infrastructure.Plugin.AcadScanElevationRefusals.Read());
            if (decision.Kind == IxveLor.Infrastructure.Plugin.AcadScanPromptKind.None)
            {
                return;
            }
            // Without the writer script next to the panel, neither answer could be carried out, so
            // nothing is asked.
            if (IxveLor.Infrastructure.Plugin.AcadScanWriter.FindScript() == null)
            {
                IpcDiagLog.Write("Р-201: вопрос не задан — скрипта записи нет рядом с панелью");
                return;
            }
            // This runs on a pool thread, so the application's dispatcher is looked up and checked
            // for null during shutdown.
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null)
            {
                return;
            }
            // Панель запускается до и после среды выполнения, каждый
            // выбранный плагином скрытый запуск и каждый вход в аккаунт приходят
            // сюда — без флага окно выборов появилось бы снова и снова.
            if (!AcadScanAsk.TryEnter())
            {
                IpcDiagLog.Write("LGC-1379: вопрос уже на экране или его исход ещё записывается — второй не задаётся");
                return;
            }
            // Пометка стоит после входа во флаг, раньше она не
            // обходилась бы вторым входом сюда (Auth_UserChanged): флаг уже
            // снят, а в файле остались бы и пометка, и аккаунт участника,
            // после чего вопрос потерялся бы навсегда.
            if (!AcadScanSurfaced.TryMarkAsked(decision))
            {
                AcadScanAsk.Exit();
                IpcDiagLog.Write(
                    $"LGC-1379: о {decision.Kind} ({string.Join(",", decision.Series)}) в этом запуске уже спрашивали");
                return;
            }
            // The dialog runs on the UI thread. The async lambda is an async void Action, so
            // exceptions past the finally are not observed by any caller.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Флаг снимается ВСЕГДА — при отмене задачи тоже,
                // иначе один ранний отмена оставил бы панель без вопросов до
                // перезапуска, а complete-зависший запрос держал бы его дольше.
                try
                {
                // A new-version prompt differs in title, body and dialog id, and in what "No"
                // does: it records a refusal instead of running the writer.
                var newVersion = decision.Kind == IxveLor.Infrastructure.Plugin.AcadScanPromptKind.NewVersion;
                var missing = FormatAcadMissing(decision);

                // Три повестки, три ответа.
                var title = newVersion
                    ? Loc.GetString("Settings_AcadScan_PromptNewVersionTitleFmt", missing)
                    : Loc.GetString("Settings_AcadScan_PromptTitleFmt", missing);
                var body = newVersion
                    ? Loc["Settings_AcadScan_PromptNewVersionBody"]
                    : Loc["Settings_AcadScan_PromptBody"];
                // ThemedMessageDialog is modal, so the awaits below start only after the user
                // answers.
                var answer = ThemedMessageDialog.Show(
                    body + Environment.NewLine + Environment.NewLine +
                        Loc["Settings_AcadScan_PromptReversible"],
                    title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    automationId: newVersion ? "User_AcadScan_NewVersionPrompt" : "User_AcadScan_StartupPrompt",
                    okButtonText: Loc["Settings_AcadScan_PromptEnable"],
                    noButtonText: Loc["Settings_AcadScan_PromptDecline"]);

                IxveLor.Infrastructure.Plugin.AcadScanWriteOutcome outcome;
                // "Yes" runs the writer to enable the scan. On the non-new-version path a "No"
                // still runs it, to disable the scan and record the refusal.
                if (answer == MessageBoxResult.Yes)
                {
                    outcome = await IxveLor.Infrastructure.Plugin.AcadScanWriter.RunAsync(
                        enable: true);
                }
                else if (newVersion)
                {
                    outcome = await IxveLor.Infrastructure.Plugin.AcadScanWriter.RememberRefusalAsync(
                        decision.Series);
                }
                else
                {
                    outcome = await IxveLor.Infrastructure.Plugin.AcadScanWriter.RunAsync(
                        enable: false);
                }
                // A refused elevation is remembered per series, so the next decision can leave
                // those series out instead of asking again.
                if (outcome == IxveLor.Infrastructure.Plugin.AcadScanWriteOutcome.ElevationRefused)
                {
                    IxveLor.Infrastructure.Plugin.AcadScanElevationRefusals.Remember(decision.Series);
                }

                IpcDiagLog.Write(
                    $"Р-201: вопрос = {decision.Kind}, версии = {string.Join(",", decision.Series)}, " +
                    $"ответ участника = {answer}, исход записи = {outcome}");
                }
                finally
                {
                    // The gate is released only after the write finishes, so no second dialog can
                    // open while a write is still in progress.
                    AcadScanAsk.Exit();
                }
            }));
        }

        /// <summary>
        /// Used by every show path. With no window it retries auto-login first and opens either the
        /// dashboard or the login page.
        /// </summary>
        private async Task ShowWindowFromBackgroundAsync()
        {
            // Участник вернулся к панели — с него лежит обязанность случайного
            // скрытого запуска: ответ снят.
            _hiddenLifetime?.UserTookOver();

            // A null window means it was closed or never created; a new one is built instead of
            // reusing a disposed one.
            if (_mainWindow == null)
            {
                // Если окна нет, сначала пробуем авторизоваться снова
                if (await TryAutoLoginAsync())
                {
                    // ShowMainWindow also replays the start and pending links, so a link deferred
                    // earlier lands now.
                    ShowMainWindow();
                }
                else
                {
                    // The login window does not replay the pending link; it stays held until a
                    // later ShowMainWindow.
                    ShowMainWindowWithLogin();
                }
            }
            else
            {
                _mainWindow.Show();
                // Restores from minimized so Show on a minimized window still makes it visible.
                _mainWindow.WindowState = WindowState.Normal;
                BringWindowToForeground(_mainWindow);

                // Состояние авторизации не зависит от числа подключенных плагинов и
                // могло измениться, пока окно было скрыто или закрыто внутренним UI.
                await SyncAuthStateWithWindowAsync();
            }

            // A pending notice takes precedence: it triggers the question instead of a fresh
            // silent scan.
            if (_acadScanNoticePending)
            {
                AskPendingAcadScan();
            }
            else
            {
                // Each return to the panel allows asking again; the per-run memory stops repeats.
                CheckAcadProgramDataScanInBackground(mayAsk: true);
            }
        }

        private static void BringWindowToForeground(Window window)
        {
            if (window == null)
            {
                return;
            }

            // Toggling Topmost on and off forces a brief raise over other windows, because
            // Activate alone may not bring it forward.
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        /// <summary>
        /// Creates a window showing the login page. Unlike ShowMainWindow, it does not replay
        /// pending or start links.
        /// </summary>
        private void ShowMainWindowWithLogin()
        {
            _mainWindow = new Syberio.Commands.User.UserWindow();
            // Setting MainWindow makes this window the one WPF's shutdown mode tracks.
            MainWindow = _mainWindow;
            ThemeService.Instance.ApplyTheme(_mainWindow, AccentPalette.User);
            _mainWindow.Closing += OnMainWindowClosing;
            // The Closed handler clears the field, so code that checks for null recreates the
            // window next time.
            _mainWindow.Closed += (_, _) => _mainWindow = null;
            _mainWindow.Show();
            _mainWindow.NavigateTo("Login");
        }

        private async Task SyncAuthStateWithWindowAsync()
        {
            if (_mainWindow == null)
            {
                return;
            }

            try
            {
                // Navigates to the dashboard only when auto-login succeeded but the context still
                // reads unauthenticated. In every other case the window stays where it is.
                if (await TryAutoLoginAsync() && !IxveLor.Infrastructure.Security.CurrentUserContext.Current.IsAuthenticated)
                {
                    _mainWindow.NavigateTo("Dashboard");
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "SyncAuthStateWithWindowAsync");
            }
        }

        /// <summary>
        /// Synchronous twin used from tray menu handlers. TryAutoLogin blocks the UI thread until
        /// the login attempt ends.
        /// </summary>
        private void ShowWindowFromBackground()
        {
            if (_mainWindow == null)
            {
                // Если окно было закрыто, пробуем авторизоваться снова
                if (TryAutoLogin())
                {
                    ShowMainWindow();
                }
                else
                {
                    ShowMainWindowWithLogin();
                }
            }
            else
            {
                _mainWindow.Show();
                _mainWindow.WindowState = WindowState.Normal;
                BringWindowToForeground(_mainWindow);
            }
        }

        private void HideToBackground()
        {
            _mainWindow?.Hide();
            // The tray is shown whenever the window is hidden, so the user always has a way back.
            _trayIcon?.Show();  // Показываем трей если окно свернуто
        }

        /// <summary>
        /// Handler for install.exe --register-protocol.
        /// Registers ixvelor:// protocol handler in Windows Registry
        /// and shuts down the application.
        /// </summary>
        private void RegisterUriProtocolAndExit()
        {
            // Смена владельца ixvelor:// НЕ ведётся с этого хода. Панель по-прежнему
            // единственный писатель пути к панели (UserPanelSelfRegistration), но
            // переключать протокол на неё теперь отказывается UriProtocolRegistrar — самоведущий
            // writer threw бы InvalidOperationException необработанно. Корректная передача
            // владельца — только атомарная смена в установщике (RemovalPlanner).
            try
            {
#pragma warning disable CS0618
                // The obsolete-API warning is suppressed for this one call only. Any exception is
                // recorded and does not stop the exit.
                IxveLor.Infrastructure.Plugin.UriProtocolRegistrar.Register();
#pragma warning restore CS0618
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "RegisterUriProtocolAndExit");
            }
            finally
            {
                // Shutdown is in finally, so the registration-only launch always ends with code 0,
                // even on failure.
                Shutdown(exitCode: 0);
            }
        }

        /// <summary>
        /// Удалить наследие 0.8.6 — плоский бандл платформы в
        /// «ApplicationPlugins\IxveLor»+БЕЗ «*», его PackageContents.xml и профильные
        /// записи автозагрузки AutoCAD. Панель его не устанавливает и двойной
        /// загрузки платформы в корне «\ApplicationPlugins\IxveLor» не допускает — там
        /// никогда не должно существовать собранного бандла платформы; собранный
        /// «IxveLor\IxveLor.bundle» панель трогает только откатом своей установки
        /// (только панель). Installer при первом запуске 0.8.7 уже делает
        /// то же; выполняем здесь как резерв. Идемпотентно.
        /// </summary>
        private void RemoveLegacyPlatformBundle()
        {
            try
            {
                // The current platform bundle root is passed so the cleanup can tell the legacy
                // layout apart from it.
                var currentRoot = IxveLor.Infrastructure.Plugin.AutodeskBundlePaths.PlatformBundle;
                var log = IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("UserApp");
                // Passing null for searchRoots searches the default plug-in roots.
                IxveLor.Infrastructure.Installation.LegacyBundleCleanup.Reconcile(currentRoot, searchRoots: null, "IxveLor Platform", log);
            }
            catch (Exception ex)
            {
                // A failure is recorded and startup continues, since the cleanup is repeated on
                // every launch.
                FailureFunnel.Record(ex, "RemoveLegacyPlatformBundle");
                IpcDiagLog.Write("UserApp.OnStartup: LGC-404 cleanup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Делает AutoCAD доверенным к бандлу платформы IxveLor.bundle, в котором
        /// живёт IxveLor.dll. AutoCAD трактует недоверенный путь как отказ загрузки, так что
        /// без этого даже свежая установка не даёт плагину загрузиться.
        ///
        /// AutoCAD выбирает профиль автозагрузки по имени пользовательского профиля Windows,
        /// а не по AutoCAD.exe, поэтому бандл регистрируется во <b>всех</b> профилях
        /// AutoCAD-автозагрузки (<see cref="AutoCadTrustedPathService.Ensure"/>). Панель доверяет
        /// только своему собственному бандлу и никогда не трогает чужие записи.
        ///
        /// Каждый запуск панели сверяет список филиалов автозагрузки с фактическим Stage
        /// (новые профили и версии AutoCAD) и убирает <b>чужие</b> записи наследия 0.8.6 — чтобы
        /// справка не возвращала бандл обратно. Записи панели не трогаются. Отказ фоновыми
        /// задачами выводится через <see cref="IxveLor.Infrastructure.Logging.IpcDiagLog.Write(string)"/>.
        /// </summary>
        private void EnsureAutoCadTrustsPlatformBundle()
        {
            // The logger is created outside the try, so the catch can write a warning through it.
            var log = IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("UserApp");
            try
            {
                // Only differences are written. The returned change list decides whether AutoCAD
                // needs a restart.
                var changes = AutoCadTrustedPathService.Ensure(
                    // Запись TRUSTEDPATHS переносима, как и DLLLOADPOLICY, —
                    // пишется выражением с MRU_PROFILE_CURRENT, оставленные профилями
                    // записи со старым путём гаснут вместе с ним.
                    IxveLor.Infrastructure.Plugin.AutodeskBundlePaths.PlatformBundleTrustedPath,
                    log.Info);
                // Set only on success. If Ensure throws, the flag keeps its default false, so no
                // restart banner appears, even though nothing was changed.
                _trustedPathRestartNeeded = AutoCadTrustedPathService.RestartRequired(changes);
            }
            catch (Exception ex)
            {
                // The failure is logged as distinct from "no change needed", so an empty change
                // list is never mistaken for a failed edit.
                FailureFunnel.Record(ex, "EnsureAutoCadTrustsPlatformBundle");
                log.Warning(
                    $"AutoCadTrustedPathService: правка доверенных путей ОТКАЗАЛА — {ex.Message}. " +
                    "TRUSTEDPATHS НЕ изменён; это не «правок не потребовалось»");
                IpcDiagLog.Write($"UserApp.OnStartup: LGC-566 trusted-path failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Инициализирует SDK Gateway для взаимодействия с плагинами AutoCAD.
        /// Uses pre-configured API clients from DI container with HMAC signing.
        /// </summary>
        private void InitializeSdkGateway()
        {
            // Any failure leaves _sdkGateway null or unstarted. Tray status updates and shutdown
            // all check for null.
            try
            {
                IpcDiagLog.Write("UserApp.InitializeSdkGateway: start");

                // Get pre-configured API clients from DI (already has HMAC signing handler)
                var catalogApi = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.CatalogApiClient>();
                // Both clients must come from the container. If either is missing, both are
                // replaced so they share one HTTP client.
                var licenseApi = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.LicenseApiClient>();

                // Fallback: if not in container, create new ones (without HMAC - will fail on license endpoints)
                if (catalogApi == null || licenseApi == null)
                {
                    // The fallback clients are built from the shared settings, without the
                    // container's handler pipeline.
                    IpcDiagLog.Write("UserApp.InitializeSdkGateway: API clients not in container, creating new");
                    var appSettings = IxveLor.Infrastructure.SharedSettings.SharedSettingsManager.GetSettings();
                    var baseUrl = appSettings.ApiBaseUrl;
                    var httpClient = new IxveLor.Infrastructure.ApiClient.IxveLorApiClient(new IxveLor.Infrastructure.ApiClient.ApiClientConfiguration
                    {
                        BaseUrl = baseUrl,
                        TimeoutSeconds = appSettings.ApiTimeoutSeconds
                    });
                    catalogApi = new IxveLor.Infrastructure.ApiClient.CatalogApiClient(httpClient);
                    licenseApi = new IxveLor.Infrastructure.ApiClient.LicenseApiClient(httpClient);
                }
                else
                {
                    IpcDiagLog.Write("UserApp.InitializeSdkGateway: Using API clients from container");
                }

                // Create logger
                var logger = IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("SdkGateway");

                // UI конечного пользователя — ровно один оператор, проверка
                // лицензии без context.user. Оба потребителя (обработчик шлюза и lease-
                // сервис плагинов) получают ОДИН лицензионный кэш, чьё хранилище учётной
                // записи — синглтон приложения AppBootstrapper; конструктор с ключом при
                // другом пути записал бы ту же учётную запись в другую книгу (реентерабельная
                // миграция, не более неверная, чем до F-2, но дубликат).
                var licenseCache = AppBootstrapper.TryGetService<IxveLor.Infrastructure.Licensing.AccountScopedLicenseCache>()
                    ?? new IxveLor.Infrastructure.Licensing.AccountScopedLicenseCache(
                        logger, IxveLor.Infrastructure.Security.CurrentUserContext.Current.AccountId);
                // Shares the process-wide clock guard with any smoke test, so both run against the
                // same machine baseline.
                var licenseResolver = new IxveLor.Infrastructure.Licensing.ProductKeyResolver(
                    licenseApi, licenseCache, logger, MachineClockGuard.Value);

                // The invalidator is told about the same resolver and cache the handler uses, so
                // invalidation reaches what the gateway serves.
                IxveLor.Infrastructure.Licensing.LicenseCacheInvalidator.Initialize(
                    licenseResolver,
                    licenseCache,
                    logger);

                // Create request handler with real license data
                _sdkRequestHandler = new SdkRequestHandler(
                    licenseCache: licenseCache,
                    leaseService: AppBootstrapper.TryGetService<IxveLor.Infrastructure.Licensing.LicenseLeaseService>(),
                    offlineModeService: null,
                    licenseResolver: licenseResolver,
                    catalogClient: catalogApi,
                    pluginInstaller: () => AppBootstrapper.TryGetService<IxveLor.Infrastructure.Installation.PluginInstaller>(),
                    catalogCache: null,
                    resultSigner: null,
                    licenseClient: licenseApi);

                // Инициализация SDK Gateway с нашим обработчиком
                _sdkGateway = new SdkGatewayService(_sdkRequestHandler);

                // Подписка на события
                _sdkRequestHandler.ShowWindowRequested += OnShowWindowRequested;
                // Navigation events from plugins may arrive before the window exists; that handler
                // defers them.
                _sdkRequestHandler.NavigationRequested += OnNavigationRequested;
                // SignInNeeded is throttled by _signInNotice, so at most one notice is shown per
                // claim.
                _sdkRequestHandler.SignInNeeded += OnSignInNeeded;

                // Вошёл в аккаунт — уведомление можно показать снова, если продукт
                // снова выгружен. Без сброса одна пропущенная повестка на весь запуск.
                IxveLor.Infrastructure.Security.CurrentUserContext.Current.PermissionsChanged += (_, _) =>
                {
                    // Rearmed only on a change to authenticated, so a sign-out does not reopen the
                    // notice.
                    if (IxveLor.Infrastructure.Security.CurrentUserContext.Current.IsAuthenticated)
                    {
                        _signInNotice.Rearm();
                    }
                };

                // Сессия отклонена при скрытой панели — иначе AutoCAD жил бы
                // до перезагрузки на токенах покинутого аккаунта.
                var apiClient = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.IxveLorApiClient>();
                // Without the API client there is no session-expiry event, and a hidden panel then
                // never exits on rejection.
                if (apiClient != null)
                {
                    _hiddenSessionEnd = new IxveLor.Infrastructure.Auth.HiddenPanelSessionEnd(
                        isPanelVisible: () => _mainWindow != null,
                        logout: ct => IxveLor.Infrastructure.Auth.SessionExit.LogoutAsync(ct));
                    // The handler reads the field it was given at subscription time and ignores
                    // the event when that is null.
                    apiClient.SessionExpired += OnSessionExpiredWhileHidden;
                }

                // Подписка на события трея
                _sdkGateway.ClientConnected += (s, e) => UpdateTrayStatus();
                // Status updates are marshalled to the UI thread inside UpdateTrayStatus; before
                // the tray exists they are dropped.
                _sdkGateway.ClientDisconnected += (s, e) => UpdateTrayStatus();

                // Подписка на события плагинов через Gateway
                _sdkGateway.ClientConnected += (s, e) =>
                {
                    IpcDiagLog.Write("UserApp.InitializeSdkGateway: ClientConnected event");
                };
                _sdkGateway.ClientDisconnected += (s, e) =>
                {
                    IpcDiagLog.Write("UserApp.InitializeSdkGateway: ClientDisconnected event");
                };

                // Строгое решение о занятом канале меняет факт доступности
                // панели — участник видит, что произошло, и что первопричину нужно утилизировать.
                _sdkGateway.TakeoverRefused += OnGatewayTakeoverRefused;

                // Запуск Gateway
                _sdkGateway.Start();
                // Start only requests the pipe. A refusal arrives later through TakeoverRefused,
                // not as an exception here.
                IpcDiagLog.Write("UserApp.InitializeSdkGateway: start requested (ownership outcome is asynchronous)");

                // Облачная синхронизация динамических настроек. Запускается
                // после остального — ей нужен работающий обработчик обратных вызовов
                // (ключи для выгрузки, дождь превышения и обратная засыпка).
                StartCloudSettingsSync();

                // Телеметрия на том же дне использования компонента —
                // выгрузка сводки сборщика, который живёт в jobs-трее плагина.
                StartTelemetrySync();
            }
            catch (Exception ex)
            {
                // Any failure is logged but not shown; the panel keeps running without plugin
                // connectivity.
                FailureFunnel.Record(ex, "InitializeSdkGateway");
                IpcDiagLog.Write(ex, "UserApp.InitializeSdkGateway: failed");
            }
        }

        /// <summary>
        /// Инициализирует иконку в системном трее.
        /// </summary>
        private void InitializeTrayIcon()
        {
            // Idempotent: startup and any later caller share a single tray.
            if (_trayIcon != null)
                return;

            try
            {
                _trayIcon = new TrayIconService();
                // Handlers are attached before Initialize, so a menu click that fires during setup
                // is not lost.
                _trayIcon.ShowRequested += OnTrayShowRequested;
                _trayIcon.ExitRequested += OnTrayExitRequested;
                _trayIcon.CatalogRequested += OnTrayCatalogRequested;
                _trayIcon.SettingsRequested += OnTraySettingsRequested;
                _trayIcon.Initialize();
                _trayIcon.Show();

                // Notices raised before the tray existed are replayed once here, and each show
                // clears its flag.
                if (_takeoverRefusedNotShown)
                {
                    ShowTakeoverRefusedNotice();
                }

                if (_acadScanNoticeNotShown)
                {
                    ShowAcadScanNotice();
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "InitializeTrayIcon");
                IpcDiagLog.Write(ex, "UserApp.InitializeTrayIcon: failed");
            }
        }

        /// <summary>
        /// Обновляет статус в трее (количество подключенных плагинов).
        /// </summary>
        private void UpdateTrayStatus()
        {
            // Before the tray or gateway exists, updates are skipped; the next connect or
            // disconnect refreshes the count.
            if (_trayIcon == null || _sdkGateway == null)
                return;

            // The gateway raises these events off the UI thread, so the tray is touched only on
            // the dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                _trayIcon.ConnectedPlugins = _sdkGateway.ActiveConnections;
                _trayIcon.UpdateStatus();
            });
        }

        /// <summary>
        /// Обработчик "Показать" из трея.
        /// </summary>
        private void OnTrayShowRequested(object? sender, EventArgs e)
        {
            // The InvokeAsync result is discarded. Exceptions inside the async show path are
            // caught by its own callees.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await ShowWindowFromBackgroundAsync();
            });
        }

        /// <summary>
        /// Обработчик запроса показа окна от плагина.
        /// </summary>
        private void OnShowWindowRequested(object? sender, EventArgs e)
        {
            IpcDiagLog.Write("UserApp.OnShowWindowRequested: show window requested");
            Dispatcher.BeginInvoke(() =>
            {
                // The async show is started but not awaited inside BeginInvoke.
                _ = ShowWindowFromBackgroundAsync();
            });
        }

        /// <summary>
        /// Владелец ответа NOT_AUTHENTICATED одного продукта выгрузился —
        /// больше ни одного на хосте; участника без оснований не выбрасывают.
        /// </summary>
        private void OnSignInNeeded(object? sender, string hostApplicationName)
        {
            // TryClaim allows one notice until Rearm is called, so many products reporting
            // NOT_AUTHENTICATED still produce a single notice.
            if (!_signInNotice.TryClaim()) return;

            IpcDiagLog.Write("UserApp.OnSignInNeeded: продукт получил NOT_AUTHENTICATED — уведомление «войдите» (LGC-1499)");
            Dispatcher.BeginInvoke(() =>
            {
                // Without a tray the notice cannot be shown, so the claim is released for the next
                // request instead of being used up.
                if (_trayIcon == null)
                {
                    // Погасшая подача без иконки — и без единственной повестки до перезапуска.
                    _signInNotice.Rearm();
                    return;
                }
                var l = LocalizationService.Instance;
                // A blank host name falls back to a localised generic name, so the message never
                // holds an empty slot.
                var host = string.IsNullOrWhiteSpace(hostApplicationName)
                    ? l["SignInNotice_HostFallback"] : hostApplicationName;
                _trayIcon.ShowNotification(
                    l["SignInNotice_Title"],
                    l.GetString("SignInNotice_BodyFmt", host),
                    TrayNotificationIcon.Info,
                    () => _ = Dispatcher.InvokeAsync(async () =>
                    {
                        await ShowWindowFromBackgroundAsync();
                    }));
            });
        }

        /// <summary>Память на скрытой панели вынуждена уйти целиком.</summary>
        private void OnSessionExpiredWhileHidden(
            object? sender, IxveLor.Infrastructure.ApiClient.SessionExpiredEventArgs e)
        {
            // The handler is read into a local once, so a later reassignment of the field does not
            // affect this event.
            var handler = _hiddenSessionEnd;
            if (handler == null) return;
            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // HandleAsync decides from the window state whether to exit; a visible panel
                    // leaves the expiry to its own UI.
                    var exited = await handler.HandleAsync(e);
                    if (exited)
                    {
                        IpcDiagLog.Write("UserApp.OnSessionExpiredWhileHidden: сессия отклонена при скрытой панели — выход целиком (LGC-1499)");
                    }
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex, "OnSessionExpiredWhileHidden");
                    IpcDiagLog.Write("UserApp.OnSessionExpiredWhileHidden: выход не удался: " + ex.GetType().Name + ": " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Обработчик запроса навигации от плагина.
        /// Переход на указанную страницу в UserWindow.
        /// </summary>
        private void OnNavigationRequested(object? sender, string page)
        {
            IpcDiagLog.Write($"UserApp.OnNavigationRequested: page={page}");
            Dispatcher.BeginInvoke(() =>
            {
                // A null window means the link is kept and replayed on the next ShowMainWindow.
                // Only the latest link is kept.
                if (_mainWindow == null)
                {
                    // Окна ещё нет — навигация не теряется, а проигрывается,
                    // как только UserWindow встанет.
                    _pendingDeepLink = "ixvelor://" + (page ?? "");
                    IpcDiagLog.Write("UserApp.OnNavigationRequested: окна нет, ссылка отложена");
                    return;
                }
                // Always true after the null check above.
                if (_mainWindow != null)
                {
                    // «Обзоры продукта инлайн» — навигация по экранированному
                    // форматному URI `ixvelor://review/{...}` идёт через HandleUri как
                    // единая точка разбора, иначе экранирование `{` не работает. То же
                    // касается boxed-префиксов `start-trial/`, `product/`, `purchase/`.
                    if (!string.IsNullOrEmpty(page))
                    {
                        // These prefixes carry a parameter after the slash; only HandleUri splits
                        // and resolves it, so they are sent there.
                        if (page.StartsWith("start-trial/", StringComparison.OrdinalIgnoreCase)
                            || page.StartsWith("product/", StringComparison.OrdinalIgnoreCase)
                            || page.StartsWith("purchase/", StringComparison.OrdinalIgnoreCase)
                            || page.StartsWith("reviews/", StringComparison.OrdinalIgnoreCase))
                        {
                            HandleUri("ixvelor://" + page);
                            return;
                        }
                    }

                    switch (page?.ToLowerInvariant())
                    {
                        case "login":
                            // A "login" request from a signed-in user goes to the dashboard
                            // instead of showing the login page again.
                            if (IxveLor.Infrastructure.Security.CurrentUserContext.Current.IsAuthenticated)
                            {
                                _mainWindow.NavigateTo("Dashboard");
                            }
                            else
                            {
                                _mainWindow.NavigateTo("Login");
                            }
                            break;
                        case "home":
                        case "dashboard":
                            _mainWindow.NavigateTo("Dashboard");
                            break;
                        case "catalog":
                            _mainWindow.NavigateTo("Catalog");
                            break;
                        case "licenses":
                            _mainWindow.NavigateTo("Licenses");
                            break;
                        case "profile":
                            _mainWindow.NavigateTo("Profile");
                            break;
                        default:
                            // Unknown pages are passed through as-is; a null page goes to the
                            // dashboard.
                            _mainWindow.NavigateTo(page ?? "Dashboard");
                            break;
                    }
                }
            });
        }

        /// <summary>
        /// Обработчик "Каталог" из трея.
        /// </summary>
        private void OnTrayCatalogRequested(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Shows or recreates the window first, possibly blocking on auto-login, so the
                // link below has a target.
                ShowWindowFromBackground();
                if (_mainWindow != null)
                {
                    // Guarded because ShowWindowFromBackground normally sets a window, yet
                    // HandleUri would defer if none existed.
                    HandleUri("ixvelor://catalog");
                }
            });
        }

        /// <summary>
        /// Обработчик "Настройки" из трея.
        /// </summary>
        private void OnTraySettingsRequested(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowWindowFromBackground();
                if (_mainWindow != null)
                {
                    HandleUri("ixvelor://settings");
                }
            });
        }

        /// <summary>
        /// Страховочная сеть — обновление прервано
        /// между удалением чужого каталога и его заменой. Плагин на сетевой
        /// паузе обновления ждёт свой бандл бесконечно, поэтому возвращать
        /// его должна не встреча окон, а панель при каждом запуске. Убирает
        /// наблюдаемую поломку («обновил — продукт исчез») независимо от
        /// TRUSTEDPATHS и свойства диалога установщика.
        /// </summary>
        private static void RecoverInterruptedBundleUpdates()
        {
            // Runs synchronously during startup, before product bundle migration. Its failures are
            // logged and startup goes on.
            try
            {
                var installer = AppBootstrapper.TryGetService<IxveLor.Infrastructure.Installation.PluginInstaller>();
                // Without an installer service nothing is recovered, and startup continues.
                if (installer == null) return;

                // Диск / бандлы per-product в IxveLor\ — миграция выше.
                var recovered = Task.Run(() => installer.RecoverInterruptedUpdatesAsync())
                    .GetAwaiter().GetResult();
                // Only a positive count is logged, so a clean run leaves no warning.
                if (recovered > 0)
                {
                    IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("UserApp")
                        .Warning($"LGC-1496: возвращено бандлов после прерванного обновления: {recovered}");
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "RecoverInterruptedBundleUpdates");
                IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("UserApp")
                    .Warning("LGC-1496: разбор прерванных обновлений не выполнен: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Разложить продукты по собственным бандлам под IxveLor\ и вернуть
        /// чужое обратно. Безопасно: трогает только свидетельства панели здания и
        /// выходит без изменений там, где у панели нет оснований заявлять себя
        /// распаковкой установщика. И каждый запуск панели обязана довести дело до конца:
        /// копии продуктов уже разложены, а пока копия на старом месте под старым разложением
        /// считается старой распаковкой установщика, её путь никем не разрешён, и автозагрузка
        /// стоит на прежней версии.
        /// </summary>
        private async System.Threading.Tasks.Task MigrateProductBundlesAsync()
        {
            // Everything is wrapped so a migration failure is logged and startup continues without
            // moved bundles.
            try
            {
                var state = AppBootstrapper.TryGetService<IxveLor.Infrastructure.Installation.InstalledProductsStateService>();
                var log = IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("UserApp");
                // Without the state service there is nothing to migrate from; this is logged as a
                // warning, not an error.
                if (state is null)
                {
                    log.Warning("LGC-742: перенос продуктов пропущен — служба состояния не поднята");
                    return;
                }
                var result = await IxveLor.Infrastructure.Installation.ProductBundleMigration.RunAsync(state, log);
                // A run that was not performed logs its reason and stops, so the counters below
                // only describe real runs.
                if (!result.Performed)
                {
                    log.Info($"LGC-742: перенос продуктов не выполнялся — {result.NotPerformedReason}");
                    return;
                }
                // Counts only moved items. The branches below pick the log message for zero moves
                // by what was left behind.
                var moved = result.Items.Count(i => i.Outcome == IxveLor.Infrastructure.Installation.ProductBundleMigration.Outcome.Moved);
                if (moved > 0)
                {
                    log.Info(
                        $"LGC-742: перенос продуктов выполнен — перенесено {moved}, " +
                        $"осталось в обоих корнях {result.DuplicatesLeft}, " +
                        $"чужих рядом оставлено {result.ForeignLeftAlone}, " +
                        $"нечитаемых оставлено {result.UnreadableLeftAlone}, " +
                        $"бандлов обработано {result.Items.Count}");
                }
                else if (result.DuplicatesLeft > 0)
                {
                    log.Info(
                        $"LGC-742/LGC-810: переносить было нечего — {result.DuplicatesLeft} " +
                        "продуктов уже лежат в целевом каталоге, и столько же их копий осталось в старом. " +
                        "Обе копии полные; какая из них загружается, определяют записи автозагрузки, а не расположение. " +
                        "Удаление лишних копий автоматически не выполняется");
                }
                else if (result.ForeignLeftAlone == 0 && result.UnreadableLeftAlone == 0)
                {
                    log.Info("LGC-742: переносить было нечего — в старых каталогах бандлов не найдено");
                }
                else
                {
                    // 0 перенесено, при этом бандлы рядом были. Сообщение обязано
                    // называть именно факт и причину, а не набор причин-отказов:
                    // причина каждого конкретного бандла — в строке лога ниже.
                    log.Info(
                        $"LGC-742: НЕ ПЕРЕНЕСЕНО НИЧЕГО. Чужих рядом {result.ForeignLeftAlone}, " +
                        $"нечитаемых {result.UnreadableLeftAlone} (LGC-831: у них " +
                        "свидетельство есть, но не разбирается — чужими они НЕ названы), и ни один не признан нашим: у них " +
                        "нет ни атрибута принадлежности в PackageContents.xml, ни разбираемого manifest.json, " +
                        "и в installed.json нет записи с непустым ProductId по их пути. " +
                        "Если продукты платформы здесь ожидались — они среди этих бандлов, и платформа их не узнаёт");
                }
                // Each failed item is logged on its own line with its source, which the migration
                // leaves untouched.
                foreach (var item in result.Items.Where(i => i.Outcome == IxveLor.Infrastructure.Installation.ProductBundleMigration.Outcome.Failed))
                {
                    log.Warning(
                        $"LGC-742: продукт {item.Slug} перенести не удалось — {item.Detail}. " +
                        $"Источник {item.Source} не тронут.");
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "MigrateProductBundlesAsync");
                IpcDiagLog.Write("UserApp.OnStartup: LGC-742 migration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Справка 0.8.7 ещё недели после обновления оставляет панели
        /// автозагрузку — и норматив 5 с полной проверки всей системы ею сорван.
        /// Снимаются только записи панели при этом ушедшего немедленно развёртывания:
        /// «тот же префикс» — это называние (Bundles\IxveLor), не факт
        /// наличия — и на нём держался прежний контроль 0.8.7, пока 0.8.5 работал;
        /// с установкой каталога с новым именем признак молчал, и записи обеих
        /// версий принадлежали диалогам разных пользователей. Критерий: путь
        /// по своему Stage, чемпион HostMgd не фигурировал. Чужие записи панелью
        /// не трогаются.
        /// </summary>
        private static void SweepDeadPlatformAutoloadRecords()
        {
            // Dead platform autoload records are swept on every start. Any exception is logged and
            // startup goes on.
            try
            {
                var log = IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("UserApp");
                // Only entries belonging to the platform bundle folder names are passed, so
                // records of other bundles are never touched.
                foreach (var removal in IxveLor.Infrastructure.Plugin.AutoCadAutoloadRecords
                             .RemoveDeadRecordsOfOurBundles(IxveLor.Infrastructure.Plugin.AutodeskBundlePaths.PlatformBundleFolderNames,
                                 msg => log.Info("LGC-1054: " + msg))
                             .Where(r => !r.Removed))
                {
                    log.Warning("LGC-1054: мёртвая запись " + removal.KeyPath + " не снята — " + removal.Detail);
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "SweepDeadPlatformAutoloadRecords");
                IpcDiagLog.Write($"UserApp.OnStartup: LGC-1054 sweep failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// К панели пришёл плагин — он только что записал свой куст, либо
        /// зарегистрировался по уже записанному. К этому моменту появляется то, чего
        /// могло не хватать при первой проверке: запись панели при старте могла ещё
        /// не лечь (плагин в задании входа жил без записи, «Пуск» в меню пропал),
        /// значит версия была искусственной; а панель может просыпаться от приезда
        /// продукта на теле старого процесса, осиротевшего (~60–85 с,
        /// незарегистрированным плагином), — и не давать первого вопроса.
        /// Регистрируются все процессы сеанса сразу (рантайм, snoop задания входа):
        /// отбор — первому рукопожатию. Дешёвая перепроверка: среда выполнения выше
        /// версии панели — ни сбоя, ни ветви чтения.
        /// </summary>
        private static void OnPluginRegisteredRecheckAcadScan(
            object? sender,
            IxveLor.Infrastructure.SdkGateway.PluginConnectionInfo info)
        {
            // Отбор здесь — только проверка сшитого процесса: реактивный поиск
            // ждал бы восемь секунд свечки ради процесса без панели, а таймер
            // искал бы один раз до первого входа — процесс останется на ноль
            // навсегда. Перепроверка дешёвая, стоит каждого такого рукопожатия.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // The scan is read again on every registration, because a plugin can write its
                    // data just before registering.
                    var scan = IxveLor.Infrastructure.Plugin.AcadProgramDataScan.Read();
                    // Панель под «вторую» средой выполнения увидит о ложной
                    // версии — «Пуск» достаётся только служебному плагину.
                    if (!IxveLor.Infrastructure.Plugin.AcadScanPrompt.IsRecheckWorthy(
                            info.HostReleaseCode, scan))
                    {
                        return;
                    }

                    IpcDiagLog.Write(
                        $"LGC-1379: плагин зарегистрирован из {info.HostReleaseCode} " +
                        $"(«{info.HostApplicationName}») — серии нет среди включённых, перепроверка");
                    // A registration recheck never asks; at most it queues a tray notice.
                    CheckAcadProgramDataScanInBackground(false);
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex, "OnPluginRegisteredRecheckAcadScan");
                }
            });
        }

        /// <summary>
        /// Панель спрашивает об этом проигрывателе, если плагин его видит. Одинаков
        /// при скрытом запуске и при входе в панель.
        /// </summary>
        private static void CheckAcadProgramDataScanInBackground(bool mayAsk)
        {
            // Fire and forget. Each call reads the scan and the user choice afresh, so repeated
            // calls see the current state.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var scan = IxveLor.Infrastructure.Plugin.AcadProgramDataScan.Read();
                    // Решению каркаса чтения объявленного участником отказа
                    // мало — участник мог закрыть окно крестиком.
                    var choice = IxveLor.Infrastructure.Plugin.AcadScanUserChoiceReader.Read();
                    IpcDiagLog.Write(
                        $"Р-201: состояние загрузки из %ProgramData% = {scan.State}; " +
                        $"серий 2026+ {scan.ModernSeriesCount}, целей {scan.TargetCount}, " +
                        $"включено {scan.EnabledCount}; " +
                        $"без настройки: {(scan.SeriesWithoutValue.Count == 0 ? "нет" : string.Join(", ", scan.SeriesWithoutValue))}; " +
                        $"без раздела (LGC-1245): {(scan.UncoveredProducts.Count == 0 ? "нет" : string.Join(", ", scan.UncoveredProducts.Select(p => p.Series + "\\" + p.ProductKey + " «" + p.DisplayName + "»")))}; " +
                        $"заблокированы скриптом (LGC-1245): {(scan.BlockedProducts.Count == 0 ? "нет" : string.Join(", ", scan.BlockedProducts.Select(p => p.Series + "\\" + p.ProductKey + " " + p.Reason)))}; " +
                        $"выбор участника = {choice.Choice}");

                    // Решение принимается каждый запуск вычислением —
                    // окна, метки и версии живут 4 дня, в машинном состоянии символов нет.
                    var decision = IxveLor.Infrastructure.Plugin.AcadScanPrompt.Decide(
                        scan, choice, IxveLor.Infrastructure.Plugin.AcadScanElevationRefusals.Read());
                    // mayAsk decides between asking now and notifying; hidden and registration
                    // rechecks pass false.
                    var action = IxveLor.Infrastructure.Plugin.AcadScanPrompt.StartupActionFor(decision, mayAsk);
                    IpcDiagLog.Write(
                        $"LGC-1314: решение = {decision.Kind}, действие = {action}" +
                        (decision.Silence.Length > 0 ? ", молчим: " + decision.Silence : string.Empty) +
                        (decision.Series.Count > 0
                            ? ", версии: " + string.Join(", ", decision.Series)
                            : string.Empty));

                    switch (action)
                    {
                        case IxveLor.Infrastructure.Plugin.AcadScanStartupAction.AskNow:
                            AskAboutAcadProgramDataScan(scan, choice);
                            break;
                        case IxveLor.Infrastructure.Plugin.AcadScanStartupAction.Notify:
                            (System.Windows.Application.Current as UserApp)
                                ?.QueueAcadScanNotice(decision);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex, "CheckAcadProgramDataScanInBackground");
                }
            });
        }

        /// <summary>
        /// Панель не поднялась по строгому решению о занятом канале — событие приходит
        /// из фоновой задачи шлюза, сообщение показывается только на потоке интерфейса.
        /// </summary>
        private void OnGatewayTakeoverRefused(object? sender, GatewayTakeoverRefusedEventArgs e)
        {
            LoggerFactory.Default.CreateLogger("UserApp")
                .Error($"LGC-873/LGC-179: связь с AutoCAD не поднята, канал занят: {e.Verdict}, владелец завершён: {e.OwnerKilled}");
            IpcDiagLog.Write($"LGC-873/LGC-179: gateway not up verdict={e.Verdict} ownerKilled={e.OwnerKilled}");
            // The verdict is stored on the UI thread, so it matches the notice shown from either
            // here or tray creation.
            Dispatcher.BeginInvoke(() =>
            {
                _takeoverRefusedVerdict = e.Verdict;
                // Before the tray exists, the notice is deferred and InitializeTrayIcon shows it.
                if (_trayIcon == null)
                {
                    _takeoverRefusedNotShown = true;
                    IpcDiagLog.Write("LGC-873: tray not created yet — takeover refusal notice deferred");
                }
                else
                {
                    ShowTakeoverRefusedNotice();
                }
            });
        }

        private void ShowTakeoverRefusedNotice()
        {
            // The flag is cleared first, so a notice shown from both paths is not shown twice.
            _takeoverRefusedNotShown = false;
            var loc = LocalizationService.Instance;
            // A live host gets a different message from any other refusal verdict.
            var messageKey = _takeoverRefusedVerdict == StaleOwnerVerdict.HostAlive
                ? "SdkGateway_PipeNameTaken"
                : "SdkGateway_TakeoverRefused";
            _trayIcon?.ShowNotification(
                loc["SdkGateway_TakeoverRefusedTitle"],
                loc[messageKey],
                TrayNotificationIcon.Warning);
        }

        /// <summary>
        /// «Проверка целостности панели» при запуске: тихий
        /// разбор состава, заметка на память следующему запуску плагина — он не
        /// худит, если список уже известен. Один list.start на запуск, никакого
        /// цикла; показ участнику идёт с окном — скрытый запуск уведомлением не
        /// встречает. FailureFunnel в фоновой задаче: сбой не роняет панель.
        /// </summary>
        private void CheckInstallationIntegrityInBackground(bool mayShow)
        {
            // The integrity check reads the disk on the pool; the UI is touched only through the
            // dispatcher.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var result = IxveLor.Infrastructure.Installation.Integrity.InstallationInspector
                        .Inspect(LoggerFactory.Default.CreateLogger("UserApp"));

                    var message = IxveLor.Infrastructure.Installation.Integrity
                        .InstallationIntegrityMessageFactory.ForSilentStartup(result.Report);
                    // Hidden runs still inspect but never show a notice; whatever the inspection
                    // itself records is left to Inspect.
                    if (!mayShow || !message.ShowToParticipant)
                    {
                        return;
                    }

                    Dispatcher.BeginInvoke(() =>
                    {
                        var loc = LocalizationService.Instance;
                        // _trayIcon may still be null, in which case the notice is dropped, not
                        // deferred.
                        _trayIcon?.ShowNotification(
                            loc["Settings_Installation"],
                            loc["Integrity_BrokenStartup"],
                            TrayNotificationIcon.Warning);
                    });
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex, "CheckInstallationIntegrityInBackground");
                    IpcDiagLog.Write($"LGC-1135: тихая проверка целостности не выполнена: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Уведомление трея — ненавязчивый вход повестки; участник сам
        /// выбирает свой ответ, щелчок уводит в вопрос. Если трея ещё нет,
        /// уведомление откладывается до его создания.
        /// </summary>
        private void QueueAcadScanNotice(IxveLor.Infrastructure.Plugin.AcadScanPromptDecision decision)
        {
            // Пометка последней, после уже случившегося показа — иначе
            // события регистрации плагина (Sub-jobs стартует при AutoCAD) переживёт
            // пометка и отбросит канал боевого уведомления, и участник не узнает.
            if (!AcadScanSurfaced.TryMarkNotified(decision))
            {
                IpcDiagLog.Write(
                    $"LGC-1379: о {string.Join(",", decision.Series)} в этом запуске уже уведомляли");
                return;
            }

            Dispatcher.BeginInvoke(() =>
            {
                // Уведомление снимает пометку только во второй раз (вставший
                // выбор плагина); первое уходит в пометку историей.
                _acadScanNoticePending = true;
                // The version text is saved so a deferred show and the notice both name the same
                // series.
                _acadScanNoticeVersions = FormatAcadMissing(decision);
                if (_trayIcon == null)
                {
                    // Deferred until InitializeTrayIcon, which calls ShowAcadScanNotice once.
                    _acadScanNoticeNotShown = true;
                    IpcDiagLog.Write("LGC-1314: трей ещё не создан — уведомление отложено");
                    return;
                }

                ShowAcadScanNotice();
            });
        }

        /// <summary>Видимая повестка участнику — показ («окно не показалось») и у скрытого запуска.</summary>
        private void ShowAcadScanNotice()
        {
            // Cleared before showing, so both tray creation and direct calls leave the flag off.
            _acadScanNoticeNotShown = false;
            var loc = LocalizationService.Instance;
            var tooltip = loc.GetString(
                "Settings_AcadScan_PromptNewVersionTitleFmt",
                _acadScanNoticeVersions);
            // Clicking the notice calls AskPendingAcadScan, which asks only while the notice is
            // still pending.
            _trayIcon?.ShowNotification(
                tooltip,
                loc["Settings_AcadScan_NoticeBody"],
                TrayNotificationIcon.Warning,
                AskPendingAcadScan);
            IpcDiagLog.Write($"LGC-1314: уведомление показано ({_acadScanNoticeVersions})");
        }

        /// <summary>
        /// Уведомление стоит до первого сворачивания панели: второго показа за
        /// этот запуск уже не будет (память меток прочитана один раз), значит
        /// память о повестке сохранить нельзя — иначе навсегда потерялись бы и
        /// вопрос, и состояние до выбора. Проверки по cron нет: контракт этого хода.
        /// </summary>
        private void AskPendingAcadScan()
        {
            // Only the first click or window show after a notice triggers the question; the flag
            // then clears.
            if (!_acadScanNoticePending)
            {
                return;
            }
            _acadScanNoticePending = false;
            // Runs a fresh scan with asking allowed; the per-run memory still stops repeating an
            // already-asked decision.
            CheckAcadProgramDataScanInBackground(mayAsk: true);
        }

        private string _acadScanNoticeVersions = string.Empty;

        /// <summary>
        /// Скрытый режим — панель следит за подключениями плагинов и
        /// завершается, когда её работа больше не нужна.
        /// </summary>
        private void StartHiddenPanelLifetime()
        {
            // If the lifetime fails to start, a hidden panel simply lives on until exited by other
            // means.
            try
            {
                var logger = IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("HiddenPanelLifetime");
                _hiddenLifetime = new HiddenPanelLifetime(
                    PluginConnectionManager.Instance,
                    requestShutdown: () =>
                    {
                        // Выход выполняется на потоке интерфейса.
                        Dispatcher.BeginInvoke(() =>
                        {
                            // The flag is set before shutdown so a window created meanwhile closes
                            // instead of hiding to the tray.
                            _isExiting = true;
                            PerformShutdown();
                        });
                    },
                    logger: logger);
                _hiddenLifetime.Start();
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "StartHiddenPanelLifetime");
                IpcDiagLog.Write("UserApp: HiddenPanelLifetime not started: " + ex.Message);
            }
        }

        /// <summary>
        /// Обработчик "Выход" из трея — полностью закрыть приложение.
        /// </summary>
        private void OnTrayExitRequested(object? sender, EventArgs e)
        {
            IpcDiagLog.Write("UserApp.OnTrayExitRequested: exit requested");
            // Set before queuing, so a Closing event raised before PerformShutdown runs is let
            // through.
            _isExiting = true;
            Dispatcher.BeginInvoke(() => PerformShutdown());
        }

        /// <summary>
        /// Выполняет полное закрытие приложения.
        /// </summary>
        private void PerformShutdown()
        {
            try
            {
                // The lifetime is disposed first, so it cannot request a second shutdown during
                // teardown.
                _hiddenLifetime?.Dispose();
                _hiddenLifetime = null;
                // Останавливаем SDK Gateway
                if (_sdkGateway != null)
                {
                    // StopAsync is not awaited here; Dispose follows at once, while OnExit awaits
                    // the stop for its own instance.
                    _sdkGateway.StopAsync();
                    _sdkGateway.Dispose();
                    _sdkGateway = null;
                }

                // The connection manager is a process singleton; after this, later plugin
                // registrations cannot be tracked.
                PluginConnectionManager.Instance.Dispose();

                // Скрываем и освобождаем иконку трея
                if (_trayIcon != null)
                {
                    _trayIcon.Hide();
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }

                // Закрываем главное окно, отписавшись от события Closing,
                // чтобы не попасть в петлю предотвращения закрытия
                if (_mainWindow != null)
                {
                    // Unsubscribing first keeps OnMainWindowClosing from cancelling this close and
                    // hiding the window.
                    _mainWindow.Closing -= OnMainWindowClosing;
                    _mainWindow.Close();
                    _mainWindow = null;
                }

                _instanceCommandListener?.Stop();
                // Released here on the UI thread that took it. OnExit then tries again, and that
                // second release throws into its empty catch.
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
            }
            catch (Exception ex)
            {
                // Any teardown failure is recorded and Shutdown still runs, so exit is never
                // blocked.
                FailureFunnel.Record(ex, "PerformShutdown");
            }

            // Завершаем приложение
            Shutdown();
        }

        /// <summary>
        /// Стартует фоновый контроль обновлений. Второй стартер не нужен:
        /// уведомление об обновлении уже живёт в составе IxveLor.Updates (AutoCAD support).
        /// </summary>
        private void StartUpdateChecker()
        {
            try
            {
                var apiClient = IxveLor.Infrastructure.DependencyInjection.ServiceContainer.Global
                    .TryResolve<IxveLor.Infrastructure.ApiClient.AppUpdateApiClient>();
                // With no update API client, no checker is created, and OnExit then has nothing to
                // dispose.
                if (apiClient == null)
                {
                    return;
                }
                // Панель сроднилась с плагинными стартерами — без ключа
                // подпись манифеста не сверится, поэтому повторного показа не будет.
                if (IxveLor.Infrastructure.DependencyInjection.ServiceContainer.Global
                    .TryResolve<IxveLor.Infrastructure.Validation.ManifestSigningPublicKeyCache>() == null)
                {
                    return;
                }
                // Four-part version; a missing assembly version falls back to 0.0.0.0.
                var currentVersion = GetType().Assembly.GetName().Version?.ToString(4) ?? "0.0.0.0";
                _updateChecker = new AppUpdateChecker(
                    "user-panel",
                    currentVersion,
                    apiClient,
                    keySource: () => IxveLor.Infrastructure.DependencyInjection.ServiceContainer.Global
                        .TryResolve<IxveLor.Infrastructure.Validation.ManifestSigningPublicKeyCache>());
                // StartUpdateChecker сунут в ядро сигнала: окно обновления дружит
                // с этим экземпляром, обратное сцепление отсутствует.
                IxveLor.Infrastructure.DependencyInjection.ServiceContainer.Global.RegisterInstance(_updateChecker);
                _updateChecker.Start();

                // Первая проверка в стартовом окне — манифест ненадёжен не
                // только без флага на запуск, но и на получасовом интервале после подвоза
                // ключа с сервера. После успешного входа сеть заведомо отвечает;
                // пропуск обратного вызова прикрывает 30-минутный фоновый цикл.
                var authService = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.AuthApiClient>();
                // The sign-in trigger runs one check after login, on top of the checker's own
                // interval.
                if (authService != null)
                {
                    _updateChecker.AttachSignInTrigger(authService);
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "StartUpdateChecker");
            }
        }

        /// <summary>
        /// Показывает главное окно.
        /// </summary>
        private void ShowMainWindow()
        {
                // Создаем главное окно
                _mainWindow = new Syberio.Commands.User.UserWindow();

                // Assigning MainWindow makes each new window the app's main window, replacing any
                // closed one.
                MainWindow = _mainWindow;

                ThemeService.Instance.ApplyTheme(_mainWindow, AccentPalette.User);

                // Closing is intercepted, so the close button hides to the tray unless _isExiting
                // is set.
                _mainWindow.Closing += OnMainWindowClosing;
                _mainWindow.Closed += (s, args) =>
                {
                    _mainWindow = null;
                };

                _mainWindow.Show();

                // Если был переход по URI
                if (!string.IsNullOrEmpty(_startupUri))
                {
                    // The start link is replayed every time a window is built, not just the first
                    // time.
                    HandleUri(_startupUri);
                }

                // Навигация, пришедшая до создания окна, проигрывается здесь же,
                // иначе клик `Открыть в панели` в первую секунду жизни панели уходил бы в
                // таймаут даже при живой подаче.
                ReplayPendingDeepLink();
        }

        /// <summary>
        /// Проигрывает ссылку, отложенную `OnNavigationRequested`, до
        /// запуска у второго экземпляра появилось окно — тем же `HandleUri`, что
        /// обычно обрабатывает `_startupUri`.
        /// </summary>
        private void ReplayPendingDeepLink()
        {
            // The field is read into a local and cleared before HandleUri, which may defer and set
            // it again.
            var pending = _pendingDeepLink;
            if (string.IsNullOrEmpty(pending))
            {
                return;
            }

            _pendingDeepLink = null;
            IpcDiagLog.Write("UserApp: отложенная ссылка проигрывается");
            HandleUri(pending);
        }

        // Отдельный диалог не создаётся — подсветка панели переходит в
        // раздел «Диагностика» уже открытого окна. Самостоятельно установленные
        // раньше диалоги в панели всё ещё управляются через их собственные маршруты навигации в UserWindow.

        /// <summary>
        /// Открыть «Диагностика → Проблемы» + подсветка формы.
        /// </summary>
        private void OpenProblemReport()
        {
            // Background priority lets the navigation to support render before the problem report
            // opens.
            Dispatcher.BeginInvoke(async () =>
            {
                try
                {
                    if (_mainWindow != null)
                    {
                        await _mainWindow.OpenProblemReportAsync();
                    }
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex, "OpenProblemReport");
                    IpcDiagLog.Write(ex, "UserApp.OpenProblemReport");
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Обработчик закрытия главного окна.
        /// При закрытии окна скрываем его в трей вместо полного закрытия.
        /// </summary>
        private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // During a real exit the close is allowed; otherwise every close becomes a hide.
            if (_isExiting)
            {
                // Полный выход — разрешаем закрытие
                return;
            }

            // Предотвращаем закрытие и сворачиваем в трей
            e.Cancel = true;
            _mainWindow?.Hide();
            _trayIcon?.Show();
        }

        /// <summary>
        /// Пытается автоматически войти пользователя (async версия).
        /// </summary>
        private async Task<bool> TryAutoLoginAsync()
        {
            try
            {
                // A missing auth service counts as a failed login, not an error.
                var authService = AppBootstrapper.TryGetService<IxveLor.Infrastructure.Auth.AuthService>();
                if (authService == null)
                    return false;

                // Exceptions are recorded and turned into false, so callers only branch on
                // success.
                var result = await authService.TryAutoLoginAsync();
                return result.IsSuccess;
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "TryAutoLoginAsync");
                return false;
            }
        }

        /// <summary>
        /// Пытается автоматически войти пользователя с полной диагностикой (async).
        /// </summary>
        private async Task<bool> TryAutoLoginWithDiagnosticsAsync()
        {
                IpcDiagLog.Write("[UserApp.TryAutoLogin] Starting auto-login attempt...");
                try
                {
                    var authService = AppBootstrapper.TryGetService<IxveLor.Infrastructure.Auth.AuthService>();
                    if (authService == null)
                    {
                        IpcDiagLog.Write("[UserApp.TryAutoLogin] AuthService is null!");
                        return false;
                    }
                    IpcDiagLog.Write("[UserApp.TryAutoLogin] AuthService obtained, calling TryAutoLoginAsync...");
                    var result = await authService.TryAutoLoginAsync();
                    // Logs error codes and whether a user was returned, never tokens or
                    // credentials.
                    IpcDiagLog.Write($"[UserApp.TryAutoLogin] Result: IsSuccess={result.IsSuccess}, ErrorCode={result.ErrorCode}, HasUser={result.User != null}");
                    var ctx = IxveLor.Infrastructure.Security.CurrentUserContext.Current;
                    IpcDiagLog.Write($"[UserApp.TryAutoLogin] After auto-login: CurrentUserContext.IsAuthenticated={ctx.IsAuthenticated}");
                    return result.IsSuccess;
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex, "TryAutoLoginWithDiagnosticsAsync");
                    IpcDiagLog.Write(ex, "[UserApp.TryAutoLogin] Exception");
                    return false;
                }
        }

        /// <summary>
        /// Пытается автоматически войти пользователя (sync версия).
        /// </summary>
        private bool TryAutoLogin()
        {
            // Task.Run keeps the awaited work off the UI context, so blocking the dispatcher
            // thread here cannot deadlock it.
            return Task.Run(async () => await TryAutoLoginWithDiagnosticsAsync()).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Обрабатывает URI протокола ixvelor://.
        /// </summary>
        /// <param name="uri">Полный URI для обработки.</param>
        private void HandleUri(string uri)
        {
            try
            {
                // The scheme match is case-insensitive here, unlike where the start link is
                // detected.
                if (!uri.StartsWith("ixvelor://", StringComparison.OrdinalIgnoreCase))
                    return;

                // Everything after the scheme is split on '/'. Only the first two segments are
                // used; a query string is dropped from the action and otherwise stays part of
                // the segment it is attached to.
                var path = uri.Substring("ixvelor://".Length).TrimEnd('/');
                var parts = path.Split('/');

                if (parts.Length == 0 || string.IsNullOrEmpty(parts[0]))
                    return;

                var action = parts[0].Split('?')[0].ToLowerInvariant();
                var param = parts.Length > 1 ? parts[1] : null;

                // Навигация, пришедшая до создания окна (быстрый клик
                // в `Licenses.Central` до появления `UserWindow`), не теряется, а
                // проигрывается, как только окно будет создано, вместо обращения
                // к `null` на старте.
                if (_mainWindow == null)
                {
                    _pendingDeepLink = uri;
                    IpcDiagLog.Write("UserApp.HandleUri: окна нет, ссылка отложена");
                    return;
                }

                switch (action)
                {
                    case "report":
                        // Хвостовой слеш не превращается в раздел
                        _mainWindow.NavigateTo("support");
                        // вместе с открытием придёт подсветка панели
                        OpenProblemReport();
                        break;

                    case "home":
                        _mainWindow.NavigateTo("Dashboard");
                        break;

                    case "login":
                        _mainWindow.NavigateTo("Login");
                        break;

                    case "product":
                        // A GUID navigates directly; any other non-empty value is resolved through
                        // the catalog asynchronously.
                        if (Guid.TryParse(param, out var productId))
                        {
                            _mainWindow.NavigateToProduct(productId);
                        }
                        else if (!string.IsNullOrEmpty(param))
                        {
                            // Строковый ProductKey → резолв в Guid через каталог.
                            var productKeyOnly = param;
                            // The key is copied into a local so the queued lambda captures this
                            // value and not the shared param.
                            _ = Dispatcher.InvokeAsync(async () =>
                                await HandleProductKeyAsync(productKeyOnly, section: null));
                        }
                        break;

                    case "purchase":
                        if (Guid.TryParse(param, out var productIdForPurchase))
                            _mainWindow.NavigateToProduct(productIdForPurchase, section: "purchase");
                        else if (!string.IsNullOrEmpty(param))
                        {
                            var purchaseKey = param;
                            _ = Dispatcher.InvokeAsync(async () =>
                                await HandleProductKeyAsync(purchaseKey, section: "purchase"));
                        }
                        break;

                    case "reviews":
                        if (Guid.TryParse(param, out var productIdForReview))
                            _mainWindow.NavigateToProduct(productIdForReview, section: "reviews");
                        else if (!string.IsNullOrEmpty(param))
                        {
                            var reviewsKey = param;
                            _ = Dispatcher.InvokeAsync(async () =>
                                await HandleProductKeyAsync(reviewsKey, section: "reviews"));
                        }
                        break;

                    case "start-trial":
                        // A trial link with no parameter does nothing.
                        if (string.IsNullOrEmpty(param))
                            break;
                        if (Guid.TryParse(param, out var productIdForTrial))
                        {
                            _mainWindow.NavigateToProduct(productIdForTrial, section: "trial");
                        }
                        else
                        {
                            // `ixvelor://start-trial/IxveLor.Admin` несёт ProductKey.
                            // Резолв через каталог → навигация в «Товар → Пробный период».
                            var productKeyParam = param;
                            _ = Dispatcher.InvokeAsync(async () =>
                                await HandleProductKeyAsync(productKeyParam, section: "trial"));
                        }
                        break;

                    case "licenses":
                        // Центр лицензий подключён обратным каналом
                        // {"command":"navigate","to":"licenses"} — ixvelor://licenses/{id}
                        // раскрывает конкретную лицензию. Кнопка центра поиска уже
                        // открывала панель этим же делом.
                        if (!string.IsNullOrEmpty(param) && Guid.TryParse(param, out var licenseId))
                        {
                            _mainWindow.NavigateToLicenseDetail(licenseId);
                        }
                        else
                        {
                            _mainWindow.NavigateTo("Licenses");
                        }
                        break;

                    case "profile":
                        _mainWindow.NavigateTo("Profile");
                        break;

                    case "team":
                        _mainWindow.NavigateTo("Team");
                        break;

                    case "settings":
                        _mainWindow.NavigateTo("Settings");
                        break;

                    case "payment-result":
                        // ixvelor://payment-result?order_id=... — возврат после ввода данных банковской карты
                        if (Guid.TryParse(GetQueryValue(path, "order_id") ?? param, out var orderIdFromPayment))
                        {
                            _mainWindow.PendingPaymentOrderId = orderIdFromPayment;
                            _mainWindow.NavigateTo("Purchases");
                        }
                        break;

                    default:
                        // Unknown actions are passed to the window as a page name in lower case.
                        _mainWindow.NavigateTo(action);
                        break;
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "HandleUri");
            }
        }

        private static string? GetQueryValue(string path, string name)
        {
            var q = path.IndexOf('?');
            if (q < 0)
                return null;
            foreach (var pair in path.Substring(q + 1).Split('&'))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0 && string.Equals(pair.Substring(0, eq), name, StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return null;
        }

        /// <summary>
        /// Резолв строкового ProductKey-параметра deep-link'а
        /// через каталог и навигация в конкретный продукт. Если пользователь не
        /// авторизован (вызов из холодного старта по deep-link), сохраняет ProductKey
        /// как RAW-строку в `UserWindow.PendingDeepLinkProductKey`; слот резолвится
        /// ПОСЛЕ успешного автологина (`NavigateTo("Dashboard")`).
        /// </summary>
        /// <param name="productKey">
        /// ProductKey заявленный в URI (например `IxveLor.Admin`).
        /// </param>
        /// <param name="section">
        /// Опциональная навигационная секция (`trial`, `reviews`, `purchase`).
        /// </param>
        private async Task HandleProductKeyAsync(string productKey, string? section)
        {
            try
            {
                // The window may be closed between queueing and running; a null window drops the
                // request.
                if (_mainWindow is null)
                    return;

                // Unauthenticated requests store the raw key and section on the window for
                // resolution after login; any earlier pending key is overwritten.
                if (!IxveLor.Infrastructure.Security.CurrentUserContext.Current.IsAuthenticated)
                {
                    // Ключ пишется в RAW-слот — резолв игнорирует старый Guid-слот.
                    IpcDiagLog.Write("UserApp.HandleProductKeyAsync: not authenticated — deferred as pending deep-link (raw ProductKey)");
                    _mainWindow.PendingDeepLinkProductKey = productKey;
                    _mainWindow.PendingDeepLinkProductKeySection = section;
                    return;
                }

                var catalogApi = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.CatalogApiClient>();
                if (catalogApi == null)
                {
                    IpcDiagLog.Write("UserApp.HandleProductKeyAsync: CatalogApiClient not registered");
                    return;
                }

                // A null result means an unknown or unpublished key; it is logged without the key
                // itself.
                var resolvedGuid = await catalogApi.ResolveProductIdByKeyAsync(productKey);
                if (resolvedGuid == null)
                {
                    IpcDiagLog.Write($"UserApp.HandleProductKeyAsync: product not resolved (unknown/unpublished key)");
                    return;
                }

                _mainWindow.NavigateToProduct(resolvedGuid.Value, section);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, "HandleProductKeyAsync");
                IpcDiagLog.Write(ex, "UserApp.HandleProductKeyAsync: failed to resolve/navigate");
            }
        }

        /// <summary>
        /// Запускает облачную синхронизацию динамических настроек продуктов
        /// (HASH + REV +1). Один раз — когда и API-клиент,
        /// и обработчик обратных вызовов гарантированно инициализированы.
        /// </summary>
        private void StartCloudSettingsSync()
        {
            // Idempotent: a second call leaves the running sync alone.
            if (_cloudSettingsSync != null)
            {
                return;
            }

            var cloudSettingsApi = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.CloudSettingsApiClient>();
            if (cloudSettingsApi == null)
            {
                IpcDiagLog.Write("UserApp.StartCloudSettingsSync: client is not registered — служба не заведена");
                return;
            }

            var handler = _sdkRequestHandler;
            var sync = new CloudSettingsSyncService(cloudSettingsApi);
            // Without the request handler, the sync runs but receives no nudges from plugins.
            if (handler != null)
            {
                // The key argument is ignored for outbox changes; any change triggers the same
                // nudge.
                handler.CloudSettingsOutboxChanged += (_, key) => sync.NudgeOutboxChanged();
                handler.CloudSettingsResolveBinding += (_, key) => sync.NudgeResolveBinding(key);
            }

            // The field is set before Start, so a re-entrant call returns at the guard above.
            _cloudSettingsSync = sync;
            sync.Start();
            IpcDiagLog.Write("UserApp.StartCloudSettingsSync: started");
        }

        /// <summary>Сборщик телеметрии работает в SDK-плагине; выгрузку ведёт панель.</summary>
        private void StartTelemetrySync()
        {
            if (_telemetrySync != null)
            {
                return;
            }

            var agreements = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.AgreementsApiClient>();
            var usage = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.CommandUsageApiClient>();
            var sync = AppBootstrapper.TryGetService<IxveLor.Infrastructure.Legal.AgreementSyncService>();
            var cloudSettings = AppBootstrapper.TryGetService<IxveLor.Infrastructure.ApiClient.CloudSettingsApiClient>();
            // All four services are required; if any is missing, telemetry is not started.
            if (agreements == null || usage == null || sync == null || cloudSettings == null)
            {
                IpcDiagLog.Write("UserApp.StartTelemetrySync: clients are not registered — служба не заведена");
                return;
            }

            // Выгрузка данных идёт только после ответа сервера, что согласие
            // принято: участник ещё в окне реакции на документ (источник — настройка
            // JSON) данные документа не покидают машину.
            _telemetrySync = new IxveLor.Infrastructure.Telemetry.TelemetrySyncHost(
                sync, new IxveLor.Infrastructure.Telemetry.UsageUploadService(usage));
            _telemetrySync.Start();
            IpcDiagLog.Write("UserApp.StartTelemetrySync: started");
        }

        /// <summary>
        /// Вызывается при закрытии приложения.
        /// Очищает ресурсы и освобождает lock-файл.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            IpcDiagLog.Write("UserApp.OnExit: shutting down");

            // Останавливаем single-instance listener
            _instanceCommandListener?.Stop();
            try
            {
                // After PerformShutdown the mutex is already released, so this throws. The empty
                // catch absorbs that and also skips Dispose in that case.
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
            }
            catch
            {
            }

            // Останавливаем SDK Gateway перед освобождением других ресурсов
            if (_sdkGateway != null)
            {
                IpcDiagLog.Write("UserApp.OnExit: stopping SDK Gateway");
                // Blocks until the gateway has stopped, so the pipe is closed before the process
                // ends.
                _sdkGateway.StopAsync().GetAwaiter().GetResult();
                _sdkGateway.Dispose();
            }

            // Освобождаем иконку трея
            if (_trayIcon != null)
            {
                IpcDiagLog.Write("UserApp.OnExit: disposing tray icon");
                _trayIcon.Hide();
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            _cloudSettingsSync?.Dispose();
            _cloudSettingsSync = null;
            _updateChecker?.Dispose();
            _updateChecker = null;

            // Освобождаем instance lock
            AppBootstrapper.Shutdown();
            IpcDiagLog.Write("UserApp.OnExit: complete");

            // Base OnExit runs last, after all cleanup.
            base.OnExit(e);
        }
    }
}
