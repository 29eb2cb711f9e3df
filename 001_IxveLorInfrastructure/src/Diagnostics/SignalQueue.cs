using System.Globalization;
using System.Text.Json;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// The on-disk queue between <see cref="SignalSink"/> and <see cref="SignalDispatcher"/>: one JSON
/// file per envelope, named so that ordinal order is the order of writing. An envelope that cannot
/// be read, or that the dispatcher gives up on, is moved to <see cref="QuarantineDirectory"/> with a
/// reason file beside it, where the support bundle picks it up. The dispatcher's failure counts live
/// in one state file that the queue listing never returns.
/// </summary>
public sealed class SignalQueue
{
    /// <summary>Quarantined envelopes older than this are pruned and left out of support bundles.</summary>
    public static readonly TimeSpan MaxQuarantineAge = TimeSpan.FromDays(30);

    private const string EnvelopePattern = "*.json";
    private const string EnvelopeExtension = ".json";

    // The same suffix SupportBundleBuilder looks for beside a quarantined envelope.
    private const string ReasonSuffix = ".reason.txt";

    // Not *.json, so the listing never returns it as an envelope.
    private const string DeliveryStateFileName = "delivery-state.dat";

    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

    private readonly string _directory;
    private SignalDeliveryState? _state;

    public SignalQueue()
        : this(Path.Combine(SharedPaths.LocalRoot, "Signals"))
    {
    }

    public SignalQueue(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
    }

    public string QuarantineDirectory => Path.Combine(_directory, "Quarantine");

    /// <summary>The queued envelope files, oldest first; an absent folder is an empty queue.</summary>
    public IReadOnlyList<string> Enumerate()
    {
        try
        {
            if (!Directory.Exists(_directory))
            {
                return Array.Empty<string>();
            }

            var paths = Directory.GetFiles(_directory, EnvelopePattern, SearchOption.TopDirectoryOnly)
                .Where(static path => path.EndsWith(EnvelopeExtension, StringComparison.OrdinalIgnoreCase))
                .ToList();
            paths.Sort(static (a, b) => string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b)));
            return paths;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The envelope in <paramref name="path"/>, or <c>null</c>. A file that is gone or locked gives
    /// <c>null</c> and stays as it is; a file whose content is not an envelope is quarantined.
    /// </summary>
    public SignalEnvelope? Read(string path)
    {
        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<SignalEnvelope>(json);
            if (envelope is not null)
            {
                return envelope;
            }
        }
        catch (JsonException)
        {
        }

        Quarantine(path, "unreadable", out _);
        return null;
    }

    /// <summary>Writes a new envelope file and returns its path. I/O faults reach the caller.</summary>
    public string? Write(SignalEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        Directory.CreateDirectory(_directory);

        var stamp = (envelope.OccurredAtUtc == default ? DateTime.UtcNow : envelope.OccurredAtUtc)
            .ToString("yyyyMMdd'T'HHmmssfffffff", CultureInfo.InvariantCulture);
        var path = Path.Combine(_directory, stamp + "-" + envelope.ReportId.ToString("N") + EnvelopeExtension);
        var temp = path + SharedPaths.TempFileSuffix;
        File.WriteAllText(temp, JsonSerializer.Serialize(envelope, s_json));
        File.Move(temp, path);
        return path;
    }

    /// <summary>
    /// Rewrites an envelope that is still queued. <c>false</c> when the file is gone (delivered or
    /// quarantined meanwhile) or cannot be written; a gone file is not brought back.
    /// </summary>
    public bool Update(string path, SignalEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var temp = path + SharedPaths.TempFileSuffix;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            File.WriteAllText(temp, JsonSerializer.Serialize(envelope, s_json));
            File.Replace(temp, path, null);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
            return false;
        }
    }

    public void Delete(string path) => TryDelete(path);

    /// <summary>
    /// Moves an envelope into <see cref="QuarantineDirectory"/> with its reason beside it.
    /// <paramref name="failures"/> is the delivery failure count recorded for the file.
    /// </summary>
    public bool Quarantine(string path, string reason, out int failures)
    {
        var name = Path.GetFileName(path);
        failures = _state?.Find(name)?.Failures ?? 0;
        var target = Path.Combine(QuarantineDirectory, name);
        try
        {
            Directory.CreateDirectory(QuarantineDirectory);
            File.Move(path, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        try
        {
            File.WriteAllText(target + ReasonSuffix, reason + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The envelope is parked all the same; only its reason is missing.
        }

        PruneQuarantine();
        return true;
    }

    /// <summary>The dispatcher's per-file failure counts; an absent or unreadable state file is an empty state.</summary>
    public SignalDeliveryState ReadDeliveryState()
    {
        SignalDeliveryState state;
        try
        {
            var path = Path.Combine(_directory, DeliveryStateFileName);
            state = File.Exists(path)
                ? new SignalDeliveryState(JsonSerializer.Deserialize<Dictionary<string, SignalDeliveryState.Entry>>(File.ReadAllText(path)))
                : new SignalDeliveryState(null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            state = new SignalDeliveryState(null);
        }

        _state = state;
        return state;
    }

    /// <summary>Saves the state; a write fault only loses counts, never envelopes.</summary>
    public void WriteDeliveryState(SignalDeliveryState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        _state = state;
        var path = Path.Combine(_directory, DeliveryStateFileName);
        var temp = path + SharedPaths.TempFileSuffix;
        try
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(temp, JsonSerializer.Serialize(state.Entries, s_json));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
        }
    }

    private void PruneQuarantine()
    {
        try
        {
            var cutoff = DateTime.UtcNow - MaxQuarantineAge;
            foreach (var file in Directory.GetFiles(QuarantineDirectory))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>The dispatcher's delivery bookkeeping, keyed by envelope file name.</summary>
public sealed class SignalDeliveryState
{
    private readonly Dictionary<string, Entry> _entries;

    internal SignalDeliveryState(Dictionary<string, Entry>? entries)
    {
        _entries = entries is null
            ? new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, Entry>(entries, StringComparer.OrdinalIgnoreCase);
    }

    internal IReadOnlyDictionary<string, Entry> Entries => _entries;

    /// <summary>The entry for one file, created empty on first use.</summary>
    public Entry Get(string fileName)
    {
        if (!_entries.TryGetValue(fileName, out var entry))
        {
            entry = new Entry();
            _entries[fileName] = entry;
        }

        return entry;
    }

    internal Entry? Find(string fileName) => _entries.TryGetValue(fileName, out var entry) ? entry : null;

    public void Remove(string fileName) => _entries.Remove(fileName);

    /// <summary>Drops the entries of files that are no longer queued.</summary>
    public void RetainOnly(IEnumerable<string> paths)
    {
        var queued = new HashSet<string>(paths.Select(Path.GetFileName).OfType<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var name in _entries.Keys.Where(name => !queued.Contains(name)).ToList())
        {
            _entries.Remove(name);
        }
    }

    public sealed class Entry
    {
        public int Failures { get; set; }

        public DateTime? LastCountedUtc { get; set; }
    }
}
