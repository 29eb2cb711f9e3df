using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.Infrastructure.Wpf.Bell;

/// <summary>
/// The shell's background bell refresh. Every 2 minutes (with up to ±25% jitter, so a fleet doesn't stampede the hub)
/// it asks whether to poll and, when asked, invokes the refresh. A skipped or failed step backs off exponentially (up
/// to an 8× cap); a successful refresh resets to the base period. The timer's step runs on a thread-pool thread.
/// </summary>
public sealed class BellPoller : IDisposable
{
    /// <summary>Refresh cadence.</summary>
    public static readonly TimeSpan Period = TimeSpan.FromMinutes(2);

    private const int MaxBackoffShift = 3; // 2 ^ 3 = an 8× cap relative to the period.

    private readonly Func<bool> shouldPoll;
    private readonly Func<Task<bool>> refresh;
    private readonly Func<double> jitterSource;
    private readonly object gate = new();
    private Timer? timer;
    private TimeSpan period = Period;
    private int backoffShift;

    public BellPoller(Func<bool> shouldPoll, Func<Task<bool>> refresh, Func<double>? jitterSource = null)
    {
        ArgumentNullException.ThrowIfNull(shouldPoll);
        ArgumentNullException.ThrowIfNull(refresh);
        this.shouldPoll = shouldPoll;
        this.refresh = refresh;
        // The source is expected to return values in [0, 1); 0 yields 0.75× the period and values
        // near 1 approach 1.25×.
        this.jitterSource = jitterSource ?? Random.Shared.NextDouble;
    }

    /// <summary>(Re)starts the cadence at <paramref name="period"/>; the first tick fires one jittered period out.</summary>
    public void Start(TimeSpan period)
    {
        lock (gate)
        {
            this.period = period;
            // A restart forgets earlier failures and begins at the base period again.
            backoffShift = 0;
            // Disposing the previous timer first keeps a restart from leaving two cadences running
            // side by side.
            timer?.Dispose();
            // Infinite period: the poller owns rescheduling.
            timer = new Timer(static state => _ = ((BellPoller)state!).TickAsync(), this, Jittered(period), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Runs one poll step — <c>true</c> when a refresh was attempted AND succeeded, <c>false</c> when it was skipped
    /// or failed.
    /// </summary>
    public async Task<bool> TickAsync()
    {
        bool ok;
        try
        {
            // Short-circuit: when shouldPoll says no, refresh is never invoked and the step counts
            // as a failure, so skipped checks back off like failed ones.
            ok = shouldPoll() && await refresh().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from either delegate is recorded and treated as a failed step so the
            // poller keeps rescheduling instead of dying.
            FailureFunnel.Record(ex, "Bell refresh step");
            ok = false;
        }

        Reschedule(ok);
        return ok;
    }

    private void Reschedule(bool success)
    {
        lock (gate)
        {
            if (success)
            {
                backoffShift = 0;
            }
            else if (backoffShift < MaxBackoffShift)
            {
                backoffShift++;
            }

            // The jitter is drawn before the shift, so each backoff step scales it too: a 2-minute
            // base at shift 3 waits between 12 and 20 minutes.
            var nextDelay = Jittered(period) * (1 << backoffShift);
            // The null check matters because a tick already running when Dispose clears the timer
            // still reaches here and must not revive the poller.
            timer?.Change(nextDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>±25% jitter so concurrent sessions don't all hit the hub in the same instant.</summary>
    private TimeSpan Jittered(TimeSpan p) => p * (1 + ((jitterSource() * 2) - 1) * 0.25);

    public void Dispose()
    {
        lock (gate)
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
