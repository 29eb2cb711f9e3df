using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Events;

/// <summary>
/// Оповещение о входе и выходе пользователя между процессами: панель поднимает событие, а
/// слушатели (плагин в AutoCAD) получают <see cref="AuthStatusChanged"/>. Сигнал идёт через
/// именованное событие сеанса; где именованные события недоступны, оповещаются только
/// подписчики этого процесса.
/// </summary>
public static class LicenseEventBus
{
    private static readonly string SignalName = SharedPaths.AppMutexPrefix + "AuthStatusChanged" + SharedPaths.InstanceSuffix;
    private static readonly object _lock = new();
    private static EventWaitHandle? _signal;
    private static RegisteredWaitHandle? _registration;

    /// <summary>Состояние входа изменилось; аргумент — вошёл ли пользователь (null, если пришло из другого процесса).</summary>
    public static event Action<bool?>? AuthStatusChanged;

    public static void RaiseAuthStatusChanged(bool isAuthenticated)
    {
        AuthStatusChanged?.Invoke(isAuthenticated);
        try
        {
            if (EventWaitHandle.TryOpenExisting(SignalName, out var remote))
            {
                using (remote)
                {
                    remote.Set();
                }
            }
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
        }
    }

    public static void StartListening()
    {
        lock (_lock)
        {
            if (_registration != null)
            {
                return;
            }

            try
            {
                _signal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName);
                _registration = ThreadPool.RegisterWaitForSingleObject(
                    _signal, static (_, _) => AuthStatusChanged?.Invoke(null), null, Timeout.Infinite, false);
            }
            catch (Exception ex) when (ex is PlatformNotSupportedException or IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
            {
                IpcDiagLog.Write(ex, "LicenseEventBus: listening not available");
                _signal?.Dispose();
                _signal = null;
            }
        }
    }

    public static void StopListening()
    {
        lock (_lock)
        {
            _registration?.Unregister(null);
            _registration = null;
            _signal?.Dispose();
            _signal = null;
        }
    }
}
