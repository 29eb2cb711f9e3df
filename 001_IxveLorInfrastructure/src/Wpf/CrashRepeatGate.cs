/*
 * Groups exceptions into series by type and first stack frame, and decides which crash records are
 * written and when a repeat looks like a tight loop. A series ends after a minute without that
 * signature. Within a series, only the first occurrence and every power-of-ten count are written,
 * and no more than 30 records are written in any sliding minute. The same instance also enforces
 * separate one-minute cooldowns for the crash dialog and for each note kind.
 */
namespace IxveLor.Infrastructure.Wpf;

public sealed class CrashRepeatGate
{
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan LoopInterval = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan DialogCooldown = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan NoteCooldown = TimeSpan.FromMinutes(1);
    public const int MaxRecordsPerMinute = 30;
    private const int MaxRemembered = 256;

    private readonly Dictionary<string, Entry> _series = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _notes = new(StringComparer.Ordinal);
    private readonly Queue<DateTime> _recordTimes = new();

    private int _suppressedByRate;
    private DateTime? _lastDialogUtc;

    public CrashDecision Register(Exception exception, DateTime nowUtc)
    {
        var signature = SignatureOf(exception);
        // A series restarts when the signature is unseen or its last occurrence was over a minute
        // ago. Repeats at 0s, 30s and 95s give counts 1, 2 and then 1 again.
        if (!_series.TryGetValue(signature, out var entry) || nowUtc - entry.LastUtc > RepeatWindow)
        {
            // The signature table is trimmed only when a new series would go past MaxRemembered.
            if (_series.Count >= MaxRemembered)
                ForgetStale(nowUtc);
            entry = new Entry { LastUtc = nowUtc, Count = 1 };
            _series[signature] = entry;
            return Decide(isFirst: true, entry.Count, loopSuspected: false, nowUtc);
        }

        // A repeat within one second of the previous occurrence is treated as a likely loop.
        var loopSuspected = nowUtc - entry.LastUtc <= LoopInterval;
        // Entry is a class, so these updates change the object stored in the dictionary.
        entry.Count++;
        entry.LastUtc = nowUtc;
        return Decide(isFirst: false, entry.Count, loopSuspected, nowUtc);
    }

    public bool TryTakeDialog(DateTime nowUtc)
    {
        if (_lastDialogUtc is { } previous && nowUtc - previous < DialogCooldown)
            return false;
        _lastDialogUtc = nowUtc;
        return true;
    }

    public bool TryTakeNote(string kind, DateTime nowUtc)
    {
        ArgumentException.ThrowIfNullOrEmpty(kind);
        if (_notes.TryGetValue(kind, out var last) && nowUtc - last < NoteCooldown)
            return false;
        _notes[kind] = nowUtc;
        return true;
    }

    public static string SignatureOf(Exception? exception)
    {
        if (exception is null)
            return "<unknown>";
        var type = exception.GetType().FullName ?? exception.GetType().Name;
        var stack = exception.StackTrace;
        // An exception that was never thrown has no stack trace, so its message stands in for the
        // throw site.
        if (string.IsNullOrEmpty(stack))
            return type + "|" + exception.Message;
        var newline = stack.IndexOf('\n');
        var firstFrame = (newline < 0 ? stack : stack[..newline]).Trim();
        return type + "|" + firstFrame;
    }

    private CrashDecision Decide(bool isFirst, int count, bool loopSuspected, DateTime nowUtc)
    {
        // Writes the first occurrence and counts 10, 100, 1000 and so on.
        var write = isFirst || IsPowerOfTen(count);
        var suppressed = 0;
        if (write)
        {
            while (_recordTimes.Count > 0 && nowUtc - _recordTimes.Peek() > TimeSpan.FromMinutes(1))
                _recordTimes.Dequeue();
            // At the cap, the record is dropped but counted, and the next written record takes and
            // resets that count. FirstOfSeries is still returned for a dropped first record, so
            // the dialog is still scheduled.
            if (_recordTimes.Count >= MaxRecordsPerMinute)
            {
                _suppressedByRate++;
                write = false;
            }
            else
            {
                _recordTimes.Enqueue(nowUtc);
                suppressed = _suppressedByRate;
                _suppressedByRate = 0;
            }
        }

        return new CrashDecision(write, isFirst, count, loopSuspected, suppressed);
    }

    private void ForgetStale(DateTime nowUtc)
    {
        var stale = new List<string>();
        foreach (var (signature, entry) in _series)
        {
            if (nowUtc - entry.LastUtc > RepeatWindow)
                stale.Add(signature);
        }
        foreach (var signature in stale)
            _series.Remove(signature);

        // If pruning stale entries frees nothing, the oldest entries by LastUtc are removed until
        // 128 remain; from 256 entries, 128 are removed.
        if (_series.Count >= MaxRemembered)
        {
            var oldest = new List<KeyValuePair<string, Entry>>(_series);
            oldest.Sort((a, b) => a.Value.LastUtc.CompareTo(b.Value.LastUtc));
            for (var i = 0; i < oldest.Count - (MaxRemembered / 2); i++)
                _series.Remove(oldest[i].Key);
        }
    }

    /// <summary>
    /// Trailing zeros are stripped, and only a leading 1 remains: 100 becomes 1 (true), 110 becomes
    /// 11 (false), 20 becomes 2 (false).
    /// </summary>
    private static bool IsPowerOfTen(int n)
    {
        if (n < 10)
            return false;
        while (n % 10 == 0)
            n /= 10;
        return n == 1;
    }

    private sealed class Entry
    {
        public DateTime LastUtc;
        public int Count;
    }
}

public sealed record CrashDecision(
    bool WriteRecord,
    bool FirstOfSeries,
    int RepeatCount,
    bool LoopSuspected,
    int SuppressedByRateBefore);
