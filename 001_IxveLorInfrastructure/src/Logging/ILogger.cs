/*
 * Declares the five-level contract that LoggerFactory's file logger writes to a daily file and
 * NullLogger discards.
 */
namespace IxveLor.Infrastructure.Logging;

/// <summary>
/// Журнал одного компонента.
/// </summary>
public interface ILogger
{
    void Debug(string message);

    void Info(string message);

    void Warning(string message, Exception? exception = null);

    void Error(string message, Exception? exception = null);

    void Critical(string message, Exception? exception = null);
}
