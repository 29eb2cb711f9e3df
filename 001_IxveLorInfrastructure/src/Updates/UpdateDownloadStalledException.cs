namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Загрузка встала: долго не прилетало ни одного байта.
/// Отдельный тип — не общий TimeoutException, чтобы фоновая проверка не считала это тревогой.
/// </summary>
public sealed class UpdateDownloadStalledException : System.TimeoutException
{
    /// <summary>
    /// The message shows the idle timeout rounded to whole seconds, e.g. 90.4 s becomes "90 s",
    /// together with the byte count reached before the stall.
    /// </summary>
    public UpdateDownloadStalledException(System.TimeSpan idleTimeout, long bytesReceived)
        : base($"No data received for {idleTimeout.TotalSeconds:0} s after {bytesReceived} bytes")
    {
        IdleTimeout = idleTimeout;
        BytesReceived = bytesReceived;
    }

    public System.TimeSpan IdleTimeout { get; }
    public long BytesReceived { get; }
}
