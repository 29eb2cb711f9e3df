using IxveLor.Infrastructure.Configuration;

namespace IxveLor.Infrastructure.SharedSettings;

/// <summary>Адрес сервера и таймаут для клиентов, которые строятся без контейнера.</summary>
public sealed class SharedApiSettings
{
    public string ApiBaseUrl { get; init; } = ShippedDefaults.ApiBaseUrlProd[0];

    public int ApiTimeoutSeconds { get; init; } = 30;
}

/// <summary>
/// Читает общие настройки из файла настроек (<see cref="ConfigurationManager"/>); пустые или
/// неверные значения заменяются значениями сборки из <see cref="ShippedDefaults"/>.
/// </summary>
public static class SharedSettingsManager
{
    public static SharedApiSettings GetSettings() => From(ConfigurationManager.Instance.Configuration);

    public static SharedApiSettings From(AppConfiguration config)
    {
        var fallback = new SharedApiSettings();
        var url = config?.ApiBaseUrl;
        return new SharedApiSettings
        {
            ApiBaseUrl = string.IsNullOrWhiteSpace(url) ? fallback.ApiBaseUrl : url.Trim().TrimEnd('/'),
            ApiTimeoutSeconds = config is { ApiTimeoutSeconds: > 0 } ? config.ApiTimeoutSeconds : fallback.ApiTimeoutSeconds,
        };
    }
}
