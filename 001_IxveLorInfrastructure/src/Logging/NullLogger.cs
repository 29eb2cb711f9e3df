/*
 * Implements the logger contract with empty bodies. Passing Instance writes nothing, and unlike
 * the file logger, its Error and Critical send nothing to SignalFunnels.
 */
namespace IxveLor.Infrastructure.Logging;

/// <summary>
/// Журнал, который ничего не пишет.
/// </summary>
public sealed class NullLogger : ILogger
{
    public static readonly NullLogger Instance = new();

    public void Debug(string message) { }

    public void Info(string message) { }

    public void Warning(string message, Exception? exception = null) { }

    public void Error(string message, Exception? exception = null) { }

    public void Critical(string message, Exception? exception = null) { }
}
