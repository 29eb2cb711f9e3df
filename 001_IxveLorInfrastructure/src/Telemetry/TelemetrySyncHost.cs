using System.Net.NetworkInformation;
using IxveLor.Infrastructure.Legal;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Telemetry;

/// <summary>
/// Однократный per-machine sync-host: периодически и по событиям сети/прав запускает цикл
/// синхронизации согласий с отправкой usage-счётчиков под их gate. Сбои только логируются.
/// </summary>
public sealed class TelemetrySyncHost : IDisposable
{
    /// <summary>Базовый период reconcile-а; события сети и прав тоже запускают цикл.</summary>
    private const int ReconcileIntervalMilliseconds = 5_000;

    private readonly AgreementSyncService _agreements;
    private readonly UsageUploadService _usage;
    private readonly ILogger _logger;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// 0 or 1, changed only with Interlocked; 1 means a reconcile cycle is in flight.
    /// </summary>
    private long _running;
    private Mutex? _ownerMutex;
    private bool _hasOwner;
    private bool _disposed;

    public TelemetrySyncHost(
        AgreementSyncService agreements,
        UsageUploadService usage,
        ILogger? logger = null)
    {
        _agreements = agreements ?? throw new ArgumentNullException(nameof(agreements));
        _usage = usage ?? throw new ArgumentNullException(nameof(usage));
        _logger = logger ?? LoggerFactory.Default.CreateLogger(nameof(TelemetrySyncHost));
        // The timer is created stopped; it only starts ticking in Start once this process owns the
        // mutex.
        _timer = new System.Threading.Timer(RequestReconcile, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Однократный захват per-machine sync-хоста: неблокирующий захват именованного mutex
    /// (<c>Local\</c> + хеш SHA256 от <see cref="SharedPaths.LocalRoot"/>). Если владелец уже есть,
    /// процесс пишет один лог-маркер и остаётся пассивным.
    /// </summary>
    public void Start()
    {
        // A repeated Start on the owner only re-arms the timer; after Dispose, Start does nothing.
        if (_disposed || _hasOwner) { if (_hasOwner) _timer.Change(ReconcileIntervalMilliseconds, ReconcileIntervalMilliseconds); return; }

        // The mutex name is derived from the shared local root, so processes using the same root
        // contend for one owner; only the first 8 hash bytes are used, giving 16 lowercase hex
        // characters.
        byte[] rootHash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(SharedPaths.LocalRoot));
        string mutexName = @"Local\IxveLor.TelemetrySync." +
                           Convert.ToHexString(rootHash, 0, 8).ToLowerInvariant();
        _ownerMutex = new Mutex(true, mutexName, out bool created);
        // Ownership requires both that this call created the mutex and that a zero-timeout wait
        // succeeds; a process that opened an existing mutex stays passive.
        _hasOwner = created && _ownerMutex.WaitOne(0);
        if (!_hasOwner)
        {
            _logger.Info("TelemetrySyncHost: per-machine sync owner already active; this process stays passive.");
            return;
        }

        // Event handlers and the timer are attached only for the owner, so passive processes never
        // run cycles on their own.
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        CurrentUserContext.Current.PermissionsChanged += OnPermissionsChanged;
        _timer.Change(ReconcileIntervalMilliseconds, ReconcileIntervalMilliseconds);
        _logger.Info("TelemetrySyncHost: per-machine sync owner active.");
        // An immediate cycle runs at start instead of waiting for the first 5 s tick.
        RequestReconcile();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        CurrentUserContext.Current.PermissionsChanged -= OnPermissionsChanged;
        // The mutex is released only by the owner; a failing release is swallowed so Dispose still
        // disposes the handle.
        if (_hasOwner) { try { _ownerMutex?.ReleaseMutex(); } catch (Exception) { /* уже освобождён */ } }
        _ownerMutex?.Dispose();
    }

    private void RequestReconcile(object? _) => RequestReconcile();

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => RequestReconcile();

    private void OnPermissionsChanged(object? sender, EventArgs e) => RequestReconcile();

    private void RequestReconcile()
    {
        // A trigger that arrives while a cycle runs is dropped, not queued; the next timer tick or
        // event picks up later changes.
        if (Interlocked.Exchange(ref _running, 1) == 1) return; // cycle уже в полёте — одно reconcile-задание
        _ = Task.Run(RunReconcileAsync);
    }

    /// <summary>
    /// Один reconcile-цикл. Ничего не бросает — сбой только логируется.
    /// </summary>
    private async Task RunReconcileAsync()
    {
        try
        {
            await RunGatedCycleAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Debug("TelemetrySyncHost: reconcile cycle failed. " + ex.Message);
        }
        finally
        {
            // The flag is reset in finally so that a failed cycle cannot block every later one.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>Цикл usage-отправки под gate согласий.</summary>
    private async Task RunGatedCycleAsync()
    {
        await _agreements.RunAfterSyncAsync(_usage.RunCycleAsync).ConfigureAwait(false);
    }

    /// <summary>Цикл согласий, затем usage-отправка под gate; без исключений.</summary>
    public async Task RunOnceAsync()
    {
        try
        {
            // Unlike the timed cycle, this runs an explicit consent sync before the gated usage
            // upload.
            await _agreements.RunCycleAsync().ConfigureAwait(false);
            await _agreements.RunAfterSyncAsync(_usage.RunCycleAsync).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Debug("TelemetrySyncHost: background sync failed. " + ex.Message);
        }
    }
}
