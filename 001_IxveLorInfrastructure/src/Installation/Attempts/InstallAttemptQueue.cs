using System.Text.Json;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Installation.Attempts;

/// <summary>
/// The durable one-file-per-attempt queue. Each attempt is written as its own file under the
/// shared local root; <see cref="DrainAsync"/> sends and removes them.
/// </summary>
public sealed class InstallAttemptQueue
{
    /// <summary>
    /// Cap on queued files; Enqueue deletes the oldest beyond it, e.g. 503 files leave 500.
    /// </summary>
    public const int MaxFiles   = 500;
    /// <summary>
    /// Files whose last write is older than this are deleted by DrainAsync unsent.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    public static string DefaultDir { get; } =
        Path.Combine(SharedPaths.LocalRoot, InstallAttemptPaths.QueueFolder);

    private static readonly JsonSerializerOptions WireOptions =
        new() { WriteIndented = false };

    private readonly string           _dir;
    private readonly ILogger?         _log;
    private readonly Func<DateTime>   _utcNow;
    /// <summary>
    /// Single permit: only one drain runs at a time per instance.
    /// </summary>
    private readonly SemaphoreSlim    _drainGate = new(1, 1);

    public InstallAttemptQueue(ILogger? logger, string? dir = null, Func<DateTime>? utcNow = null)
    {
        _log    = logger;
        _dir    = dir ?? DefaultDir;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Queue one attempt, then prune the oldest files beyond <see cref="MaxFiles"/>. Best-effort —
    /// a write failure warn-logs and moves on.
    /// </summary>
    public void Enqueue(InstallAttemptReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        try
        {
            Directory.CreateDirectory(_dir);
            // Naming by AttemptId means re-enqueueing the same attempt overwrites its file instead
            // of duplicating it.
            var path = Path.Combine(_dir, $"{report.AttemptId:D}{InstallAttemptPaths.AttemptExtension}");
            File.WriteAllText(path, JsonSerializer.Serialize(report, WireOptions));

            // Pruning runs after the write, so the new file counts toward the cap; with equal
            // timestamps the new one could itself be pruned.
            var all = Ordered();
            // Math.Max guards against a negative Take when under the cap.
            foreach (var oldest in all.Take(Math.Max(0, all.Count - MaxFiles)))
            {
                Delete(oldest, why: "queue overflow pruned");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Warning($"{InstallAttemptPaths.Subsys}: {InstallAttemptPaths.QueueWriteFailed}: {ex.Message}", null);
        }
    }

    /// <summary>Every queued attempt, oldest file first. Unreadable files skip silently.</summary>
    public IReadOnlyList<InstallAttemptReport> Pending()
    {
        var list = new List<InstallAttemptReport>();
        foreach (var file in Ordered())
        {
            try
            {
                var report = JsonSerializer.Deserialize<InstallAttemptReport>(File.ReadAllText(file), WireOptions);
                if (report is not null)
                {
                    list.Add(report);
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // a corrupt file skips silently
            }
        }
        return list;
    }

    /// <summary>
    /// Counts files by extension only, including unreadable ones Pending would skip.
    /// </summary>
    public int Count => Directory.Exists(_dir)
        ? Directory.GetFiles(_dir, $"*{InstallAttemptPaths.AttemptExtension}").Length
        : 0;

    /// <summary>
    /// Drain the queue through <paramref name="send"/>, oldest file first. Files older than
    /// <see cref="MaxAge"/> and unreadable files are deleted. 2xx, 400 and 404 delete the file;
    /// any other status stops the drain and keeps the remaining files for the next run.
    /// A drain already in progress makes a second call return 0. Returns the 2xx count.
    /// </summary>
    public async Task<int> DrainAsync(
        Func<InstallAttemptReport, CancellationToken, Task<int>> send,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(send);

        // Zero timeout: a concurrent caller returns 0 at once instead of waiting.
        if (!await _drainGate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return 0;
        }

        try
        {
            var drained = 0;
            foreach (var file in Ordered())
            {
                // Cancellation is checked per file, so files already sent stay deleted.
                ct.ThrowIfCancellationRequested();

                // Age is judged by the file's last write time, not the report's timestamps.
                if (_utcNow() - File.GetLastWriteTimeUtc(file) > MaxAge)
                {
                    Delete(file, why: InstallAttemptPaths.OrphanPruned);
                    continue;
                }

                InstallAttemptReport? report;
                try
                {
                    report = JsonSerializer.Deserialize<InstallAttemptReport>(File.ReadAllText(file), WireOptions);
                }
                catch (Exception ex) when (ex is IOException or JsonException)
                {
                    report = null;
                }

                // Deserializing the literal "null" also yields null and is treated as poison.
                if (report is null)
                {
                    Delete(file, why: InstallAttemptPaths.PoisonPruned);
                    continue;
                }

                var status = await send(report, ct).ConfigureAwait(false);
                // Only 2xx counts toward the return value.
                if (status is >= 200 and < 300)
                {
                    drained++;
                    Delete(file, why: null);
                }
                else if (status is 400 or 404)
                {
                    Delete(file, why: $"{InstallAttemptPaths.ServerRejected}{status}{InstallAttemptPaths.DroppedSuffix}");
                }
                else
                {
                    // Any other status, such as 5xx or 429, stops the drain; this file and later
                    // ones stay for the next run.
                    break;
                }
            }
            return drained;
        }
        finally
        {
            // Released in finally so a throwing send or cancellation does not block later drains.
            _drainGate.Release();
        }
    }

    private List<string> Ordered()
    {
        if (!Directory.Exists(_dir))
        {
            return new();
        }

        // Oldest first by last write time; this order drives both pruning and send order.
        return Directory.GetFiles(_dir, $"*{InstallAttemptPaths.AttemptExtension}")
            .OrderBy(File.GetLastWriteTimeUtc)
            .ToList();
    }

    private void Delete(string path, string? why)
    {
        try
        {
            File.Delete(path);
            // A null reason means normal removal after a successful send and logs nothing.
            if (why is not null)
            {
                _log?.Info($"{InstallAttemptPaths.Subsys}: {why}, {Path.GetFileName(path)}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.Warning($"{InstallAttemptPaths.Subsys}: {InstallAttemptPaths.QueueDeleteFailed}: {ex.Message}", null);
        }
    }
}
