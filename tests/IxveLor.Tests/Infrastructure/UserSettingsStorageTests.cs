/*
 * Checks that the user settings store returns defaults when no file exists, persists changes made
 * both by editing the returned instance and through UpdateSetting, and reads defaults again once
 * the file holds invalid JSON.
 */
using IxveLor.Infrastructure.Configuration;
using Xunit;

namespace IxveLor.Tests.Infrastructure;

public class UserSettingsStorageTests
{
    [Fact]
    public void Settings_read_as_defaults_without_a_file_and_come_back_after_a_save()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("usersettings").FullName, UserSettingsStorage.FileName);
        var storage = new UserSettingsStorage(path);

        var settings = storage.GetSettings();
        Assert.True(settings.AutoCheckUpdates);
        Assert.Equal(AppLanguage.Russian, settings.Language);

        // The settings page and the catalog hold the one instance, so a later save keeps both choices.
        settings.Theme = AppTheme.Light;
        storage.UpdateSetting(s => s.CatalogViewMode = CatalogViewMode.List);
        storage.SaveSettings(storage.GetSettings());

        // A new storage on the same path has no cached instance, so these values must come from
        // the saved file.
        var reread = new UserSettingsStorage(path).GetSettings();
        Assert.Equal(AppTheme.Light, reread.Theme);
        Assert.Equal(CatalogViewMode.List, reread.CatalogViewMode);

        // Corrupt content makes the read fall back to the default Cards view instead of failing.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(CatalogViewMode.Cards, new UserSettingsStorage(path).GetSettings().CatalogViewMode);
    }
}
