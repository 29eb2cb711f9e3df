using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.SharedSettings;
using Xunit;

namespace IxveLor.Tests.Infrastructure;

public class ConfigurationManagerTests
{
    [Fact]
    public void A_settings_file_from_an_older_build_moves_to_this_builds_addresses_but_keeps_user_choices()
    {
        var dir = Directory.CreateTempSubdirectory("config").FullName;
        var path = Path.Combine(dir, ConfigurationManager.FileName);
        File.WriteAllText(path, """
            { "apiBaseUrlStaging": "https://staging-api.example/", "apiBaseUrlProd": "https://my-proxy.example",
              "environment": 1, "environmentChosenByUser": true, "apiTimeoutSeconds": 0 }
            """);

        var config = new ConfigurationManager(path).Configuration;

        Assert.Equal(AppEnvironment.Staging, config.Environment);
        Assert.Equal(ShippedDefaults.ApiBaseUrlStaging[0], config.ApiBaseUrl);
        Assert.Equal("https://my-proxy.example", config.ApiBaseUrlProd);
        // The migrated file is saved, so the next start reads the new address directly.
        Assert.Contains(ShippedDefaults.ApiBaseUrlStaging[0], File.ReadAllText(path));
        // A zero timeout from the file falls back to the shipped one for clients built without the container.
        Assert.Equal(new SharedApiSettings().ApiTimeoutSeconds, SharedSettingsManager.From(config).ApiTimeoutSeconds);

        // A shipped stand nobody picked by hand follows the build; a broken file reads as the build's defaults.
        File.WriteAllText(path, """{ "environment": 1 }""");
        Assert.Equal(AppEnvironment.Production, new ConfigurationManager(path).Configuration.Environment);
        File.WriteAllText(path, "{ not json");
        Assert.Equal(ShippedDefaults.ApiBaseUrlProd[0], new ConfigurationManager(path).Configuration.ApiBaseUrl);
    }

    [Fact]
    public void A_stand_picked_by_hand_in_the_environment_dialog_survives_the_next_starts_migration()
    {
        // The dialog marks a stand picked by hand and saves it; the next start's migration keeps it
        // and the clients are built on its address.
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
