using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.DependencyInjection;
using IxveLor.Infrastructure.Legal;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure;

/// <summary>
/// Корень композиции: создаёт службы приложения и регистрирует их в
/// <see cref="ServiceContainer.Global"/>, откуда их берут страницы и команды.
/// </summary>
public static class AppBootstrapper
{
    private static readonly object _lock = new();
    private static bool _initialized;

    /// <summary>Инициализация в собственном процессе приложения (панель). Повторный вызов ничего не делает.</summary>
    public static void Initialize(AppType appType) => InitializeCore(appType, pluginHost: false);

    /// <summary>Инициализация внутри чужого хоста (плагин в AutoCAD). Повторный вызов ничего не делает.</summary>
    public static void InitializeInPluginHost(AppType appType) => InitializeCore(appType, pluginHost: true);

    private static void InitializeCore(AppType appType, bool pluginHost)
    {
        lock (_lock)
        {
            if (_initialized)
            {
                return;
            }

            RegisterServices(ServiceContainer.Global, appType);
            StartSignals(ServiceContainer.Global, appType, pluginHost);
            _initialized = true;
        }

        IpcDiagLog.Write($"AppBootstrapper: initialized for {appType}{(pluginHost ? " (plugin host)" : string.Empty)}");
    }

    private static void RegisterServices(ServiceContainer container, AppType appType)
    {
        container.RegisterInstance(container);
        container.RegisterInstance(LoggerFactory.Default);
        container.RegisterInstance(LocalizationService.Instance);
        container.RegisterInstance(ConfigurationManager.Instance);
        container.RegisterSingleton(() => ConfigurationManager.Instance.Configuration);

        // The installation engine: bundles, MSI packages, the scan of what is installed, and the
        // server reports left for later.
        container.RegisterSingleton(() => new Installation.PendingOperationQueue());
        container.RegisterSingleton(() => new Installation.InstalledProductsStateService(logger: LoggerFactory.Default.CreateLogger("InstalledProductsState")));
        container.RegisterSingleton(() => new Installation.PackageContentsManager(LoggerFactory.Default.CreateLogger("PackageContents")));
        container.RegisterSingleton(() => new Installation.Installers.DllInstaller(container.Resolve<Installation.PackageContentsManager>()));
        container.RegisterSingleton(() => new Installation.Msi.MsiInstallationService(LoggerFactory.Default.CreateLogger("MsiInstallation"))
            { SilentMode = Configuration.UserSettingsStorage.Instance.GetSettings().SilentMsiInstall });
        container.RegisterSingleton(() => container.TryResolve<InstallationApiClient>() is { } installClient
            ? new Installation.PluginInstaller(installClient, container.Resolve<Installation.PendingOperationQueue>(),
                container.Resolve<Installation.InstalledProductsStateService>(), LoggerFactory.Default.CreateLogger("PluginInstaller"))
            : new Installation.PluginInstaller(LoggerFactory.Default.CreateLogger("PluginInstaller")));
        container.RegisterSingleton(() => new Installation.Detection.InstallationDetector(
            LoggerFactory.Default.CreateLogger("InstallationDetector"),
            new Installation.Installers.IProductInstaller[]
            {
                container.Resolve<Installation.PluginInstaller>(),
                container.Resolve<Installation.Installers.DllInstaller>(),
                container.Resolve<Installation.Msi.MsiInstallationService>(),
            },
            container.Resolve<Installation.PackageContentsManager>()));

        // The API client and the signed-in session; the typed clients share the one client.
        container.RegisterSingleton(() =>
        {
            var api = SharedSettingsManager.GetSettings();
            return new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = api.ApiBaseUrl, TimeoutSeconds = api.ApiTimeoutSeconds });
        });
        container.RegisterInstance(CurrentUserContext.Current);
        container.RegisterSingleton<ITokenStorage>(() =>
            new SecureTokenStorage(SecureTokenStorage.FileFor(SharedPaths.Security, appType.ToString())));
        container.RegisterSingleton(() => new AuthApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new AuthService(container.Resolve<AuthApiClient>(), container.Resolve<ITokenStorage>()));
        container.RegisterSingleton(() => new AgreementsApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new CloudSettingsApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new CommandUsageApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new FavoritesApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new ProductAgreementApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new AgreementSyncService(container.Resolve<AgreementsApiClient>(), container.Resolve<CloudSettingsApiClient>()));
        container.RegisterSingleton<IProductAgreementBackend>(() => new ProductAgreementBackend(
            container.Resolve<ProductAgreementApiClient>(), container.Resolve<AgreementsApiClient>(), container.Resolve<AgreementSyncService>()));
        container.RegisterSingleton(() => new CatalogApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new LicenseApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new InstallationApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new PaymentApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton<IPaymentFlowService>(() => new PaymentFlowService(container.Resolve<PaymentApiClient>()));
        container.RegisterSingleton(() => new SubscriptionApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new PoolSubscriptionApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton<ITeamApiClient>(() => new TeamApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new SupportTicketApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new UserNotificationsApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new ReviewsApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton(() => new AppUpdateApiClient(container.Resolve<IxveLorApiClient>()));
        // The manifest signing key the panel's self-update checks its packages with (pinned by thumbprint).
        container.RegisterSingleton(() =>
        {
            var api = SharedSettingsManager.GetSettings();
            return new IxveLor.Infrastructure.Validation.ManifestSigningPublicKeyCache(
                api.ApiBaseUrl, apiConfig: new ApiClientConfiguration { BaseUrl = api.ApiBaseUrl, TimeoutSeconds = api.ApiTimeoutSeconds });
        });
        container.RegisterSingleton(() => new DebugApiClient(container.Resolve<IxveLorApiClient>()));
        container.RegisterSingleton<AutoCAD.IAutoCADConnector>(() => new AutoCAD.AutoCadComConnector());

        // The signed-in account's licence cache, shared by the SDK gateway and the pages; it follows account switches.
        container.RegisterSingleton(() =>
        {
            var cache = new AccountScopedLicenseCache(LoggerFactory.Default.CreateLogger("LicenseCache"), CurrentUserContext.Current.AccountId);
            cache.FollowAccountChanges(CurrentUserContext.Current);
            return cache;
        });
        container.RegisterSingleton(() => new LicenseLeaseService(container.Resolve<AccountScopedLicenseCache>()));
        container.RegisterSingleton(() => new OfflineModeService(container.Resolve<AccountScopedLicenseCache>(), new TimeManipulationGuard()));
#if WINDOWS
        container.RegisterSingleton<IxveLor.Infrastructure.Wpf.PageFactory.IPageFactory>(
            () => new IxveLor.Infrastructure.Wpf.PageFactory.ServiceContainerPageFactory(container));
#endif
    }

    /// <summary>
    /// Installs the signal sink that FailureFunnel and the crash reporter write through; the panel
    /// also starts the dispatcher, which sends the queue each time the connection comes back (the
    /// plug-in host only writes to the queue).
    /// </summary>
    private static void StartSignals(ServiceContainer container, AppType appType, bool pluginHost)
    {
        SignalContext.SetClientApp(appType == AppType.AutoCad ? SignalClientApps.AutoCadPlugin : SignalClientApps.UserPanel);
        var queue = new SignalQueue();
        SignalSink.Install(new SignalSink(queue, new SignalContext()));
        if (pluginHost)
        {
            return;
        }

        container.RegisterSingleton(() => new SignalDispatcher(queue, new ApiSignalTransport(container.Resolve<IxveLorApiClient>())));
        container.Resolve<SignalDispatcher>().SubscribeToConnectivity();
    }

    /// <summary>Служба из контейнера; отсутствующая служба — ошибка.</summary>
    public static T GetService<T>() where T : class => ServiceContainer.Global.Resolve<T>();

    /// <summary>Служба из контейнера или null, если её нет или её не удалось создать.</summary>
    public static T? TryGetService<T>() where T : class
    {
        try
        {
            return ServiceContainer.Global.TryResolve<T>();
        }
        catch (Exception ex)
        {
            IpcDiagLog.Write(ex, "AppBootstrapper: could not create " + typeof(T).Name);
            return null;
        }
    }

    /// <summary>Берёт службу из контейнера, если поле ещё пусто, и возвращает значение поля.</summary>
    public static T? ReResolveIfNull<T>(ref T? field) where T : class
    {
        field ??= TryGetService<T>();
        return field;
    }

    /// <summary>Освобождает службы и очищает контейнер; после этого возможна новая инициализация.</summary>
    public static void Shutdown()
    {
        lock (_lock)
        {
            if (!_initialized)
            {
                return;
            }

            _initialized = false;
            SignalSink.Uninstall();
            ServiceContainer.Global.Clear();
        }

        IpcDiagLog.Write("AppBootstrapper: shut down");
    }
}
