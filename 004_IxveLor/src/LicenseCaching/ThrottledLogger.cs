/*
 * Forwards Warning and Error messages to a string sink as single formatted lines and drops Debug
 * and Info. Forward keeps the last forwarded line, its time and a count of held-back lines under
 * one lock. A line identical to the last one, arriving within DuplicateWindow, only raises the
 * count. The next line that gets through is preceded by a summary carrying that count.
 */
using App.Strings;
using IxveLor.SDK;

namespace LicenseCaching;

/// <summary>
/// 把 Warning / Error 日志转发到宿主日志，并对重复报文做节流的包装器。
/// </summary>
/// <remarks>
/// 线程安全。与上一条转发的报文完全相同、且距上次转发不足 <see cref="DuplicateWindow"/> 的报文只计数不转发；
/// 下一次转发前先输出一条重复次数摘要。
/// </remarks>
internal sealed class ThrottledLogger : ILicenseLogger
{
    private readonly Action<string> sink;
    private readonly Func<DateTime> clock;
    private readonly object syncRoot = new();

    /// <summary>节流窗口：窗口内连续相同的报文以计数合并处理。</summary>
    internal static readonly TimeSpan DuplicateWindow = TimeSpan.FromMinutes(1);

    private string? lastMessage;
    private DateTime lastForwardedAt;
    private int suppressedCount;

    /// <summary>
    /// The parameterless form writes to IxveLorLicense.WriteDiagnostic and reads UTC time. The
    /// internal overload lets a caller supply both delegates, and passing null for either throws
    /// ArgumentNullException.
    /// </summary>
    public ThrottledLogger() : this(IxveLorLicense.WriteDiagnostic, delegate() { return DateTime.UtcNow; }) { }

    internal ThrottledLogger(Action<string> sink, Func<DateTime> clock)
    {
        this.sink = sink ?? throw new ArgumentNullException(StringCache.GetString740());
        this.clock = clock ?? throw new ArgumentNullException(StringCache.GetString741());
    }

    public void Debug(string message)
    {
        // Debug 不转发到宿主日志。
    }

    public void Info(string message)
    {
        // Info 不转发到宿主日志。
    }

    public void Warning(string message) => Forward(StringCache.GetString742(), message);

    public void Error(string message) => Forward(StringCache.GetString743(), message);

    private void Forward(string level, string message)
    {
        string formatted = StringCache.GetString744() + level + StringCache.GetString12() + message;

        string? summary = null;
        lock (syncRoot)
        {
            DateTime now = clock();

            // Lines are compared ordinally on the full formatted text, so the level counts too.
            // The window runs from the last forwarded time. Example: the same line at 0s, 20s and
            // 50s is forwarded once with a count of 2, and at 70s it goes out again after a
            // summary.
            if (lastMessage != null && string.Equals(formatted, lastMessage, StringComparison.Ordinal) && now - lastForwardedAt < DuplicateWindow)
            {
                suppressedCount++;
                return;
            }

            if (suppressedCount > 0)
            {
                summary = StringCache.GetString745() + suppressedCount + StringCache.GetString746();
            }
            suppressedCount = 0;
            lastMessage = formatted;
            lastForwardedAt = now;
        }

        // The sink is called outside the lock, so a slow sink does not hold up other callers.
        if (summary != null)
        {
            sink(summary);
        }
        sink(formatted);
    }
}
