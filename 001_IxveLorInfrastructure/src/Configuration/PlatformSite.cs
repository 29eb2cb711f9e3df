namespace IxveLor.Infrastructure.Configuration;

/// <summary>
/// Адреса публичного сайта платформы.
/// </summary>
public static class PlatformSite
{
    /// <summary>Базовый адрес публичного сайта.</summary>
    public const string BaseUrl = "https://vendor.example";

    /// <summary>Страница скачивания.</summary>
    public const string DownloadPage = "https://vendor.example/download";
}
