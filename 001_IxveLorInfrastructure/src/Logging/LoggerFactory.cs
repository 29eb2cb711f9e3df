namespace IxveLor.Infrastructure.Logging;

/// <summary>
/// Создаёт журналы компонентов. Все журналы процесса пишут в один дневной файл
/// <c>ixvelor_{семейство}_{yyyyMMdd}.log</c> в каталоге <see cref="LogDirectory.Current"/>.
/// </summary>
public class LoggerFactory
{
    /// <summary>
    /// Фабрика процесса. Может быть заменена; вызывающие читают её при каждом создании журнала.
    /// </summary>
    public static LoggerFactory Default { get; set; } = new();

    /// <summary>Family used until <see cref="LogDirectory.DeclareApplication(string)"/> names one.</summary>
    public const string DefaultFamily = "app";

    private static readonly object WriteLock = new();

    public virtual ILogger CreateLogger(string category) => new FileLogger(this, category ?? string.Empty);

    public ILogger CreateLogger<T>() => CreateLogger(typeof(T).Name);

    /// <summary>Путь сегодняшнего файла журнала.</summary>
    public virtual string CurrentFilePath =>
        Path.Combine(LogDirectory.Current, $"ixvelor_{LogDirectory.Family ?? DefaultFamily}_{DateTime.Now:yyyyMMdd}.log");

    /// <summary>
    /// Дописывает строку в файл журнала. Строка проходит через <see cref="LogMasking.Sanitize"/>;
    /// ошибки записи глотаются — журнал никогда не роняет вызывающего.
    /// </summary>
    internal void Write(string level, string category, string message, Exception? exception)
    {
        try
        {
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}";
            if (exception != null)
            {
                text += Environment.NewLine + exception;
            }

            var path = CurrentFilePath;
            lock (WriteLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, LogMasking.Sanitize(text) + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    private sealed class FileLogger(LoggerFactory factory, string category) : ILogger
    {
        public void Debug(string message) => factory.Write("DEBUG", category, message, null);

        public void Info(string message) => factory.Write("INFO", category, message, null);

        public void Warning(string message, Exception? exception = null) => factory.Write("WARN", category, message, exception);

        public void Error(string message, Exception? exception = null)
        {
            factory.Write("ERROR", category, message, exception);
            Diagnostics.SignalFunnels.FromLogger(category, message, exception, isFatal: false);
        }

        public void Critical(string message, Exception? exception = null)
        {
            factory.Write("CRITICAL", category, message, exception);
            Diagnostics.SignalFunnels.FromLogger(category, message, exception, isFatal: true);
        }
    }
}
