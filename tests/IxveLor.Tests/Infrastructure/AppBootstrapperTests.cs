using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.DependencyInjection;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Localization;
using Xunit;

namespace IxveLor.Tests.Infrastructure;

[Collection("Bootstrapper")]
public class AppBootstrapperTests
{
    private sealed class Probe : IDisposable
    {
        public static int Created;
        public bool Disposed;
        public Probe() => Created++;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void Services_resolve_through_the_container_the_bootstrapper_fills()
    {
        AppBootstrapper.Initialize(AppType.User);
        try
        {
            // The settings page switches language through the service it gets from the bootstrapper.
            Assert.Same(LocalizationService.Instance, AppBootstrapper.TryGetService<LocalizationService>());
            Assert.Same(ConfigurationManager.Instance.Configuration, AppBootstrapper.GetService<AppConfiguration>());
            Assert.Same(ServiceContainer.Global, ServiceContainer.Global.Resolve(typeof(ServiceContainer)));

            // A service not in the build yet is absent, not an error, for TryGetService; GetService names it.
            Assert.Null(AppBootstrapper.TryGetService<Probe>());
            var missing = Assert.Throws<InvalidOperationException>(() => AppBootstrapper.GetService<Probe>());
            Assert.Contains(nameof(Probe), missing.Message);

            // A factory runs once, on first use; a field left null by an early page picks it up later.
            ServiceContainer.Global.RegisterSingleton(() => new Probe());
            Probe? field = null;
            Assert.Same(AppBootstrapper.ReResolveIfNull(ref field), AppBootstrapper.TryGetService<Probe>());
            Assert.Equal(1, Probe.Created);

            AppBootstrapper.Shutdown();
            Assert.True(field!.Disposed);
            Assert.Null(AppBootstrapper.TryGetService<LocalizationService>());
        }
        finally
        {
            AppBootstrapper.Shutdown();
        }
    }

    [Fact]
    public void The_start_hands_the_installer_service_the_saved_silent_install_choice()
    {
        var storage = UserSettingsStorage.Instance;
        var settings = storage.GetSettings();
        settings.SilentMsiInstall = true;
        storage.SaveSettings(settings);
        try
        {
            AppBootstrapper.Initialize(AppType.User);
            Assert.True(AppBootstrapper.GetService<MsiInstallationService>().SilentMode);
        }
        finally
        {
            AppBootstrapper.Shutdown();
            storage.SaveSettings(new UserSettings());
        }
    }
}
