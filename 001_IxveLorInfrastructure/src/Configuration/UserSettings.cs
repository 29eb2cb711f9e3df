namespace IxveLor.Infrastructure.Configuration;

/// <summary>
/// Личные настройки панели (<see cref="UserSettingsStorage"/>). Новый экземпляр содержит
/// значения по умолчанию.
/// </summary>
public class UserSettings
{
    public AppTheme Theme { get; set; } = AppTheme.Dark;

    public AppLanguage Language { get; set; } = AppLanguage.Russian;

    public bool NotificationsEnabled { get; set; } = true;

    /// <summary>Установка MSI без окна установщика.</summary>
    public bool SilentMsiInstall { get; set; }

    public bool AutoCheckUpdates { get; set; } = true;

    /// <summary>Пользователь отказался от предупреждения о расхождении версий.</summary>
    public bool SuppressVersionMismatchWarning { get; set; }

    // Выбор каталога, который переживает пересоздание страницы.
    public CatalogViewMode CatalogViewMode { get; set; } = CatalogViewMode.Cards;

    public Guid? CatalogCategoryId { get; set; }

    public string? CatalogLicensingMode { get; set; }

    public string? CatalogCompatYears { get; set; }

    public string? CatalogSortBy { get; set; }

    public bool CatalogSortDescending { get; set; } = true;
}
