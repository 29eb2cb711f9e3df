namespace IxveLor.Infrastructure.Logging;

/// <summary>
/// Диагностический журнал запуска и межпроцессного обмена: дневной файл <c>ipc-{yyyyMMdd}.log</c>
/// рядом с остальными журналами. Никогда не бросает исключений.
/// </summary>
public static class IpcDiagLog
{
    private static readonly object WriteLock = new();

    /// <summary>Каталог, в который пишется журнал.</summary>
    public static string LogDirectory => IxveLor.Infrastructure.Logging.LogDirectory.Current;

    public static void Write(string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}:{Environment.CurrentManagedThreadId}] {message}";
            var directory = LogDirectory;
            lock (WriteLock)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(
                    Path.Combine(directory, $"ipc-{DateTime.Now:yyyyMMdd}.log"),
                    LogMasking.Sanitize(line) + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    public static void Write(Exception exception, string message) =>
        Write(exception == null ? message : message + ": " + exception);
}
