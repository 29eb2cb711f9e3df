/*
 * Subscribes to the auth source when constructed and, on each sign-in, starts the supplied check
 * delegate in the background with the token given at construction. An int flag set by
 * compare-exchange allows one run at a time, and it is reset in a finally block so a later sign-in
 * can start another. Dispose only unsubscribes and does not cancel a run already started.
 */
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Внеочередная проверка обновлений после входа. Фоновый цикл
/// <see cref="AppUpdateChecker"/> стартует один раз при запуске панели — вошли позднее,
/// и до его очередного цикла могут пройти часы. Пока проверка идёт, повторный вход
/// вторую не запускает.
/// </summary>
public sealed class SignInUpdateTrigger : IDisposable
{
    private readonly IAuthStateSource _source;
    private readonly Func<CancellationToken, Task> _checkAsync;
    private readonly ILogger _logger;
    private readonly CancellationToken _ct;
    /// <summary>
    /// 0 when idle and 1 while a check runs; it is touched only through Interlocked, so concurrent
    /// handlers get a single winner.
    /// </summary>
    private int _inFlight;
    private bool _disposed;

    public SignInUpdateTrigger(
        IAuthStateSource source,
        Func<CancellationToken, Task> checkAsync,
        CancellationToken ct = default,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(checkAsync);

        _source = source;
        _checkAsync = checkAsync;
        _ct = ct;
        _logger = logger ?? LoggerFactory.Default.CreateLogger(nameof(SignInUpdateTrigger));
        _source.AuthStateChanged += OnAuthStateChanged;
    }

    private void OnAuthStateChanged(object? sender, AuthStateChangedEventArgs e)
    {
        if (!e.IsLoggedIn)
            return; // выход — проверка не нужна

        // This atomically moves the flag from 0 to 1; a non-zero result means a run already holds
        // it, so this sign-in is dropped rather than queued.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
        {
            _logger.Debug("LGC-711: вход при уже идущей проверке — второй не запускаем");
            return;
        }

        // The task is discarded, so RunAsync must catch everything itself: failures are logged and
        // never reach the code that raised the event.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            _logger.Info("LGC-711: вход выполнен — внеочередная проверка обновлений");
            await _checkAsync(_ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // выход/выгрузка — штатно
        }
        catch (Exception ex)
        {
            _logger.Error("LGC-711: проверка после входа не удалась: " + ex.Message);
        }
        finally
        {
            // Runs on success, cancellation and error alike; without it one failed check would
            // block every later sign-in check.
            Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _source.AuthStateChanged -= OnAuthStateChanged;
    }
}
