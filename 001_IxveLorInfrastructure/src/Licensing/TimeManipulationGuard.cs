using System.Globalization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// Notices a machine clock turned back: it keeps the latest UTC time it has seen (in memory and in a file beside
/// the other security data, so the baseline survives a restart) and reports a rollback when the clock reads more
/// than <see cref="Tolerance"/> before it. A cached verdict must not be served from a clock turned back.
/// </summary>
public sealed class TimeManipulationGuard
{
    /// <summary>Room for ordinary clock corrections (time sync, daylight changes are UTC-free).</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(10);

    private readonly string _baselinePath;
    private readonly Func<DateTime> _utcNow;
    private readonly object _sync = new();
    private DateTime _latestSeenUtc;
    private DateTime _persistedUtc;

    public TimeManipulationGuard()
        : this(Path.Combine(SharedPaths.Security, "clock-baseline.txt"), null)
    {
    }

    internal TimeManipulationGuard(string baselinePath, Func<DateTime>? utcNow)
    {
        _baselinePath = baselinePath;
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _latestSeenUtc = _persistedUtc = ReadBaseline();
    }

    /// <summary>True when the clock now reads earlier than the latest time seen, beyond the tolerance.</summary>
    public bool IsClockRolledBack()
    {
        DateTime now = _utcNow();
        lock (_sync)
        {
            if (now + Tolerance < _latestSeenUtc)
            {
                IpcDiagLog.Write($"TimeManipulationGuard: clock {now:O} is before the baseline {_latestSeenUtc:O}");
                return true;
            }

            if (now > _latestSeenUtc)
            {
                // The file is written at most once a minute; the baseline in memory is always the latest.
                if (now - _persistedUtc >= TimeSpan.FromMinutes(1))
                {
                    WriteBaseline(now);
                    _persistedUtc = now;
                }

                _latestSeenUtc = now;
            }

            return false;
        }
    }

    private DateTime ReadBaseline()
    {
        try
        {
            if (File.Exists(_baselinePath)
                && long.TryParse(File.ReadAllText(_baselinePath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks)
                && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
            {
                return new DateTime(ticks, DateTimeKind.Utc);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IpcDiagLog.Write(ex, "TimeManipulationGuard: baseline unreadable");
        }

        return DateTime.MinValue;
    }

    private void WriteBaseline(DateTime now)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_baselinePath)!);
            File.WriteAllText(_baselinePath, now.Ticks.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IpcDiagLog.Write(ex, "TimeManipulationGuard: baseline not written");
        }
    }
}
