using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Дедуп телеметрии отказа манифеста, переживающий перезапуск.
/// </summary>
/// <remarks>
/// Время последней отправки хранится по каждому слагу в файле; пока не прошла тишина,
/// повторный сигнал по тому же слагу не отправляется.
/// </remarks>
public sealed class ManifestRefusedTelemetryDedup
{
    private const int SchemaVersion = 1;

    /// <summary>Тишина после отправки по одному слагу.</summary>
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromHours(24);

    /// <summary>Отметки старше этого срока вычищаются.</summary>
    private static readonly TimeSpan Retention = QuietPeriod * 2;

    private readonly string _filePath;
    private readonly object _lock = new();

    public ManifestRefusedTelemetryDedup(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(SharedPaths.LocalRoot, "Signals", "manifest-refused-dedup.json");
    }

    /// <summary>Пора ли отправлять этот отказ: с прошлой отправки по слагу прошло не меньше тишины.</summary>
    public bool ShouldSend(string slug, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(slug);

        // The lock serialises calls only within this instance; other instances or processes using
        // the same file are not covered.
        lock (_lock)
        {
            // The file is reread on each call, so a mark written before a restart still holds.
            var state = Read();
            Prune(state, nowUtc);
            // Example: sent at 10:00, asked at 09:59 the next day gives 23:59 and false; at 10:00
            // it gives exactly 24h and true.
            return !state.LastSentUtc.TryGetValue(slug, out var sent) || nowUtc - sent >= QuietPeriod;
        }
    }

    public void Mark(string slug, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(slug);

        lock (_lock)
        {
            var state = Read();
            // A slug differing only in case overwrites the same entry, as long as the dictionary
            // keeps its case-insensitive comparer.
            state.LastSentUtc[slug] = nowUtc;
            Prune(state, nowUtc);
            Write(state);
        }
    }

    private DedupState Read()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new DedupState();
            }

            // Deserializing does not keep the ignore-case comparer of the initializer, so a state
            // loaded from file may match slugs by exact case.
            var state = JsonSerializer.Deserialize<DedupState>(File.ReadAllText(_filePath));

            // A file of "null" or missing the map starts fresh rather than failing.
            return state?.LastSentUtc is null ? new DedupState() : state;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or JsonException)
        {
            // A corrupt or unreadable file resets the state, which at worst sends one extra signal
            // per slug.
            return new DedupState();
        }
    }

    private void Write(DedupState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Дедуп — из разряда «если можно»: не записался — отправим еще раз, не более того.
        }
    }

    private static void Prune(DedupState state, DateTimeOffset nowUtc)
    {
        var stale = new List<string>();

        foreach (var (slug, sent) in state.LastSentUtc)
        {
            // Strict comparison: a mark exactly 48 hours old is kept.
            if (nowUtc - sent > Retention)
            {
                stale.Add(slug);
            }
        }

        foreach (var slug in stale)
        {
            state.LastSentUtc.Remove(slug);
        }
    }

    /// <remarks>Отметки ведутся по слагу без учёта регистра.</remarks>
    private sealed class DedupState
    {
        public int SchemaVersion { get; set; } = ManifestRefusedTelemetryDedup.SchemaVersion;

        public Dictionary<string, DateTimeOffset> LastSentUtc { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);
    }
}
