namespace IxveLor.Infrastructure.Configuration;

/// <summary>
/// Стенд сервера. Хранится в файле настроек числом: плагин читает тот же файл и
/// по числу выбирает адрес (2 зарезервировано и читается как боевой стенд).
/// </summary>
public enum AppEnvironment
{
    Local = 0,
    Staging = 1,
    Production = 3,
    Custom = 4,
}
