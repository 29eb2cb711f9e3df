using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Server notifications (install, update, uninstall, download confirmation) kept in a file until
/// the server takes them. A retryable failure keeps the operation; a final refusal drops it.
/// </summary>
public sealed class PendingOperationQueue
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly ILogger _logger;
    private readonly object _lock = new();

    public PendingOperationQueue(string? path = null, ILogger? logger = null)
    {
        _path = path ?? Path.Combine(SharedPaths.Base, "pending-operations.json");
        _logger = logger ?? LoggerFactory.Default.CreateLogger(nameof(PendingOperationQueue));
    }

    public void Enqueue(PendingOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_lock)
        {
            var items = Load();
            items.Add(operation);
            Save(items);
        }

        _logger.Info($"Pending operation queued: {operation.Type} {operation.Id}");
    }

    public bool HasPending()
    {
        lock (_lock)
        {
            return Load().Count > 0;
        }
    }

    public IReadOnlyList<PendingOperation> Snapshot()
    {
        lock (_lock)
        {
            return Load();
        }
    }

    /// <summary>Sends every queued operation through the installation API; returns how many the server took.</summary>
    public Task<int> ProcessPendingAsync(InstallationApiClient client, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        return ProcessPendingAsync(op => op.Type switch
        {
            PendingOperationType.Install => client.InstallProductAsync(new InstallProductRequest
            {
                ReleaseId = op.ReleaseId ?? Guid.Empty, MachineId = op.MachineId ?? Guid.Empty, Version = op.Version,
            }, ct),
            PendingOperationType.Update => client.UpdateInstallationAsync(new UpdateInstallationRequest
            {
                InstallationId = op.InstallationId ?? Guid.Empty, NewReleaseId = op.NewReleaseId ?? Guid.Empty, NewVersion = op.NewVersion,
            }, ct),
            PendingOperationType.Uninstall or PendingOperationType.ReportUninstall =>
                client.UninstallProductAsync(op.InstallationId ?? Guid.Empty, ct),
            PendingOperationType.ConfirmDownload => client.ConfirmDownloadAsync(op.DownloadId ?? Guid.Empty, ct),
            _ => Task.FromResult(InstallationResult.Failure("UNKNOWN_OPERATION", op.Type.ToString(), 400)),
        }, ct);
    }

    /// <summary>Sends every queued operation once; returns how many the server took.</summary>
    public async Task<int> ProcessPendingAsync(
        Func<PendingOperation, Task<InstallationResult>> send, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(send);
        List<PendingOperation> items;
        lock (_lock)
        {
            items = Load();
        }

        var done = new HashSet<Guid>();
        var taken = 0;
        var retried = new Dictionary<Guid, int>();
        foreach (var op in items)
        {
            ct.ThrowIfCancellationRequested();
            InstallationResult result;
            try
            {
                result = await send(op).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Warning($"Pending operation {op.Type} {op.Id} not sent: {ex.Message}");
                retried[op.Id] = op.Attempts + 1;
                continue;
            }

            if (result.IsSuccess || !result.IsRetryableFailure)
            {
                if (result.IsSuccess)
                {
                    taken++;
                }
                else
                {
                    _logger.Warning($"Pending operation {op.Type} {op.Id} refused by the server: {result.StatusCode} {result.ErrorCode}; dropped");
                }

                done.Add(op.Id);
            }
            else
            {
                retried[op.Id] = op.Attempts + 1;
            }
        }

        lock (_lock)
        {
            // Re-read so operations queued while sending stay.
            var now = Load();
            now.RemoveAll(o => done.Contains(o.Id));
            foreach (var o in now)
            {
                if (retried.TryGetValue(o.Id, out var attempts)) o.Attempts = attempts;
            }

            Save(now);
        }

        return taken;
    }

    private List<PendingOperation> Load()
    {
        try
        {
            if (!File.Exists(_path)) return new List<PendingOperation>();
            return JsonSerializer.Deserialize<List<PendingOperation>>(File.ReadAllText(_path), Json)
                   ?? new List<PendingOperation>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.Warning($"Pending operations file unreadable: {ex.Message}");
            return new List<PendingOperation>();
        }
    }

    private void Save(List<PendingOperation> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + SharedPaths.TempFileSuffix;
        File.WriteAllText(temp, JsonSerializer.Serialize(items, Json));
        File.Move(temp, _path, overwrite: true);
    }
}
