namespace IxveLor.SDK;

/// <summary>
/// Интерфейс для логирования внутренних событий лицензионной системы.
/// </summary>
public interface ILicenseLogger
{
    /// <summary>
    /// Levels are ordered from most verbose to most severe.
    /// </summary>
    void Debug(string message);
    void Info(string message);
    void Warning(string message);
    void Error(string message);
}
