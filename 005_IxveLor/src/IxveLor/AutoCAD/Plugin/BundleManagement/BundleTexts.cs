using IxveLor.Infrastructure.Localization;

namespace IxveLor.AutoCAD.Plugin.BundleManagement;

/// <summary>
/// Static host's localization (bundle mechanism): delegates to the LocalizationService
/// singleton.
/// </summary>
internal static class BundleTexts
{
    /// <summary>
    /// Missing keys behave however LocalizationService's indexer handles them.
    /// </summary>
    public static string Get(string key) => LocalizationService.Instance[key];

    /// <summary>
    /// args are placed into the localized format string.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(Get(key), args);

    public static string ManifestMissing => Get("BundleManager_ManifestMissing");
}
