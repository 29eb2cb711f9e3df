using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Информация о доступном обновлении приложения.
/// </summary>
public class AppUpdateInfo
{
    /// <summary>
    /// Текущая версия приложения в формате {major}.{minor}.{rev}
    /// </summary>
    [JsonPropertyName("currentVersion")]
    public string CurrentVersion { get; set; } = string.Empty;

    /// <summary>
    /// Последняя доступная версия в формате {major}.{minor}.{rev}
    /// </summary>
    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = string.Empty;

    /// <summary>
    /// Доступно ли обновление
    /// </summary>
    [JsonPropertyName("updateAvailable")]
    public bool UpdateAvailable { get; set; }

    /// <summary>
    /// URL для скачивания PKG файла обновления
    /// </summary>
    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    /// <summary>
    /// Размер PKG файла в байтах
    /// </summary>
    [JsonPropertyName("downloadSize")]
    public long? DownloadSize { get; set; }

    /// <summary>
    /// SHA256 хеш PKG файла для верификации после скачивания
    /// </summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    /// <summary>
    /// Описание изменений (changelog)
    /// </summary>
    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    /// <summary>
    /// Дата публикации релиза
    /// </summary>
    [JsonPropertyName("releaseDate")]
    public DateTime? ReleaseDate { get; set; }

    /// <summary>
    /// Обязательное ли обновление (требует немедленной установки)
    /// </summary>
    [JsonPropertyName("isRequired")]
    public bool IsRequired { get; set; }

    /// <summary>
    /// Минимальная поддерживаемая версия (если текущая ниже — обязательное обновление)
    /// </summary>
    [JsonPropertyName("minSupportedVersion")]
    public string? MinSupportedVersion { get; set; }

    /// <summary>
    /// Подпись sha256 (base64). null — сервер пакет не подписывал.
    /// </summary>
    [JsonPropertyName("signature")]
    public string? Signature { get; set; }

    /// <summary>
    /// Номер ключа подписи, которым сервер подписал пакет.
    /// </summary>
    [JsonPropertyName("signatureKeyVersion")]
    public int? SignatureKeyVersion { get; set; }

    /// <summary>
    /// Форматированный размер в МБ (для отображения)
    /// </summary>
    [JsonIgnore]
    public string FormattedSize
    {
        // Display-only value; JsonIgnore keeps it out of the payload so it is never read back from
        // the server.
        get
        {
            if (DownloadSize == null || DownloadSize == 0)
                return "";
            // Binary megabytes: 5,242,880 bytes / 1,048,576 gives "5.0 MB"; a missing or zero size
            // gives an empty string rather than "0.0 MB".
            var sizeMB = DownloadSize.Value / (1024.0 * 1024.0);
            return $"{sizeMB:F1} MB";
        }
    }
}
