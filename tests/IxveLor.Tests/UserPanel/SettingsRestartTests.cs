using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.DependencyInjection;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.SharedSettings;
using Xunit;

namespace IxveLor.Tests.UserPanel;

// The bootstrapper and its container are process-wide.
[Collection("Bootstrapper")]
public class SettingsRestartTests
{
    [Fact]
    public void Choices_saved_on_the_settings_page_come_back_after_a_restart_and_the_start_applies_them()
    {
        // The page changes the one shared settings object and saves it whole.
        var storage = UserSettingsStorage.Instance;
        var settings = storage.GetSettings();
        settings.Theme = AppTheme.Light;
        settings.Language = AppLanguage.English;
        settings.SilentMsiInstall = true;
        settings.NotificationsEnabled = false;
        storage.SaveSettings(settings);
        try
        {
            var restarted = new UserSettingsStorage(storage.FilePath).GetSettings();
            Assert.Equal((AppTheme.Light, AppLanguage.English, true, false),
                (restarted.Theme, restarted.Language, restarted.SilentMsiInstall, restarted.NotificationsEnabled));

            // The start hands the installer service the saved mode.
            AppBootstrapper.Initialize(AppType.User);
            Assert.True(AppBootstrapper.GetService<MsiInstallationService>().SilentMode);
        }
        finally
        {
            AppBootstrapper.Shutdown();
            storage.SaveSettings(new UserSettings());
        }

        // The environment dialog marks a stand picked by hand and saves it; the next start's
        // migration keeps it and the clients are built on its address.
        var path = Path.Combine(Directory.CreateTempSubdirectory("config").FullName, ConfigurationManager.FileName);
        var dialog = new ConfigurationManager(path);
        var atOpen = dialog.Configuration.Environment;
        EnvironmentSelection.Apply(dialog.Configuration, AppEnvironment.Staging, EnvironmentSelection.IsHandPick(atOpen, AppEnvironment.Staging));
        dialog.Save();

        var config = new ConfigurationManager(path).Configuration;
        Assert.Equal(AppEnvironment.Staging, config.Environment);
        Assert.Equal(config.ApiBaseUrlStaging, SharedSettingsManager.From(config).ApiBaseUrl);
        Assert.NotEqual(config.ApiBaseUrlProd, config.ApiBaseUrlStaging);
    }
}
