namespace IxveLor.Infrastructure.Configuration;

/// <summary>
/// Настройки подключения клиента. Новый экземпляр содержит значения сборки.
/// </summary>
public class AppConfiguration
{
    public string ApiBaseUrlProd { get; set; } = ShippedDefaults.ApiBaseUrlProd[0];

    public string ApiBaseUrlStaging { get; set; } = ShippedDefaults.ApiBaseUrlStaging[0];

    public string ApiBaseUrlLocal { get; set; } = "http://localhost:5000";

    public string ApiBaseUrlCustom { get; set; } = string.Empty;

    public AppEnvironment Environment { get; set; } = AppEnvironment.Production;

    /// <summary>Стенд выбран пользователем вручную; миграция его не трогает.</summary>
    public bool EnvironmentChosenByUser { get; set; }

    public int ApiTimeoutSeconds { get; set; } = 30;

    /// <summary>Адрес, на который платёжная страница возвращает пользователя.</summary>
    public string PaymentReturnBaseUrl { get; set; } = PlatformSite.BaseUrl + "/payment/return";

    /// <summary>Адрес сервера выбранного стенда; неизвестный стенд читается как боевой.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ApiBaseUrl => Environment switch
    {
        AppEnvironment.Local => ApiBaseUrlLocal,
        AppEnvironment.Staging => ApiBaseUrlStaging,
        AppEnvironment.Custom => ApiBaseUrlCustom,
        _ => ApiBaseUrlProd,
    };
}
