using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading.Tasks;

namespace IxveLor.Infrastructure.Licensing
{
    /// <summary>
    /// One hardware value's answer. A read that failed is a different fact from a
    /// read that returned nothing, and from a question left unanswered.
    /// </summary>
    public sealed class WmiAnswer
    {
        private WmiAnswer(bool answered, IReadOnlyList<string> values, string? error)
        {
            Answered = answered;
            Values = values;
            Error = error;
        }

        /// <summary>Every instance WMI returned, in order; a null element is a read WMI answered with null.</summary>
        public static WmiAnswer Of(IReadOnlyList<string?> values) =>
            new WmiAnswer(true, values ?? Array.Empty<string?>(), null);

        /// <summary>A query that ran but failed.</summary>
        public static WmiAnswer Failed(string error) =>
            new WmiAnswer(true, Array.Empty<string?>(), error);

        /// <summary>
        /// False only for NoAnswer; a failed query still counts as answered, with Error set.
        /// </summary>
        public bool Answered { get; }

        /// <summary>The instances WMI returned, in order. Null readings pass through as null.</summary>
        public IReadOnlyList<string?> Values { get; }

        /// <summary>Why the query failed, or null when it ran.</summary>
        public string? Error { get; }

        /// <summary>The query gave no answer, so a later launch asks again.</summary>
        public static WmiAnswer NoAnswer { get; } =
            new WmiAnswer(false, Array.Empty<string?>(), null);
    }

    /// <summary>The three hardware values the product fingerprint is built from.</summary>
    public sealed class WmiReadings
    {
        public WmiReadings(WmiAnswer cpu, WmiAnswer board, WmiAnswer volume)
        {
            Cpu = cpu ?? throw new ArgumentNullException(nameof(cpu));
            Board = board ?? throw new ArgumentNullException(nameof(board));
            Volume = volume ?? throw new ArgumentNullException(nameof(volume));
        }

        public WmiAnswer Cpu { get; }

        public WmiAnswer Board { get; }

        public WmiAnswer Volume { get; }

        /// <summary>Every value was asked for and answered.</summary>
        public bool AllAnswered => Cpu.Answered && Board.Answered && Volume.Answered;

        /// <summary>Every value was asked for and read without an error — absent or blank
        /// included, because WMI saying so is the hardware's answer, not WMI's failure.</summary>
        public bool IsClean =>
            AllAnswered && Cpu.Error == null && Board.Error == null && Volume.Error == null;
    }

    /// <summary>
    /// Keeps at most one WMI query in flight, bounds how long a reader waits for it,
    /// and caches a clean set of readings once one arrives, so a stalled WinMgmt
    /// service stalls nobody past the budget.
    /// </summary>
    public sealed class WmiGate
    {
        /// <summary>
        /// How long a query launched within the budget may wait for WinMgmt.
        /// </summary>
        public static readonly TimeSpan QueryDeadline = TimeSpan.FromSeconds(5);

        /// <summary>The starting deadline of a background re-launch; doubled after each
        /// background launch that leaves a value unanswered.</summary>
        public static readonly TimeSpan BackgroundQueryDeadline = TimeSpan.FromSeconds(60);

        /// <summary>The most the background deadline grows to.</summary>
        public static readonly TimeSpan BackgroundQueryDeadlineCap = TimeSpan.FromMinutes(10);

        /// <summary>
        /// How long readers wait for the gate, measured from the first read. Once it
        /// has run out, readers get the latest readings without waiting and further
        /// launches run in the background with the longer deadline.
        /// </summary>
        public static readonly TimeSpan Budget = TimeSpan.FromSeconds(15);

        /// <summary>The process-wide gate the machine fingerprint reads through.</summary>
        public static WmiGate Machine { get; } = new WmiGate(ReadMachine, Budget);

        private readonly Func<bool, TimeSpan, WmiReadings> _collect;
        private readonly TimeSpan _budget;

        /// <summary>
        /// Zero means the budget window has not started; Stopwatch timestamps are taken as nonzero
        /// once set.
        /// </summary>
        private long _windowStartedAt;

        /// <summary>
        /// The query in flight, cleared by <see cref="Absorb"/> once it completes.
        /// </summary>
        private Task<WmiReadings>? _inflight;
        /// <summary>
        /// Records whether the query in flight was a background launch, so Absorb only doubles the
        /// deadline after a background launch.
        /// </summary>
        private bool _inflightBackground;

        /// <summary>Clean readings, kept once found.</summary>
        private WmiReadings? _full;

        /// <summary>The latest readings any query produced, answered or not.</summary>
        private WmiReadings? _last;

        private readonly object _lock = new object();
        /// <summary>
        /// Starts at 60 seconds and grows 60, 120, 240, 480, then stays at the 600-second cap.
        /// </summary>
        private TimeSpan _backgroundDeadline = BackgroundQueryDeadline;

        /// <summary>
        /// The gate cannot cancel a WMI query; each query carries its own deadline.
        /// </summary>
        public WmiGate(Func<bool, TimeSpan, WmiReadings> collect, TimeSpan budget)
        {
            _collect = collect ?? throw new ArgumentNullException(nameof(collect));
            _budget = budget;
        }

        /// <summary>
        /// The readings, launching a query when none is in flight. Waits no longer
        /// than what is left of the budget: clean readings win, then the latest
        /// readings, then an unanswered set.
        /// </summary>
        public WmiReadings TryRead()
        {
            Task<WmiReadings> inflight;
            long windowStartedAt;
            lock (_lock)
            {
                // Absorb runs first so a query that finished since the last read is taken before
                // deciding whether to launch another.
                Absorb();
                if (_full != null)
                {
                    // Clean readings are final; once found, no further query is ever launched.
                    return _full;
                }

                if (_windowStartedAt == 0)
                {
                    // The budget window starts at the first read and is never reset, so later
                    // reads only shorten the wait.
                    _windowStartedAt = Stopwatch.GetTimestamp();
                }
                windowStartedAt = _windowStartedAt;

                if (_inflight == null)
                {
                    // Once the budget has run out, launches run in the background with
                    // the longer deadline.
                    var background = Stopwatch.GetElapsedTime(windowStartedAt) >= _budget;
                    var deadline = background ? _backgroundDeadline : QueryDeadline;
                    _inflightBackground = background;
                    // Only one query runs at a time because _inflight is set under the lock and
                    // cleared only by Absorb.
                    _inflight = Task.Run(() => _collect(background, deadline));
                }

                inflight = _inflight;
            }

            // Computed outside the lock so other readers are not blocked while this one waits.
            var remaining = _budget - Stopwatch.GetElapsedTime(windowStartedAt);
            // Once the budget is spent the caller does not wait and gets whatever is already
            // cached.
            if (remaining > TimeSpan.Zero)
            {
                try
                {
                    // The result is ignored; the second Absorb picks up whatever finished, and a
                    // timeout just leaves the query in flight.
                    inflight.Wait(remaining);
                }
                catch (AggregateException)
                {
                    // A faulted query must not fault its caller.
                }
            }

            lock (_lock)
            {
                Absorb();
                // Without any completed query the caller gets a set of unanswered values, never
                // null.
                return _full ?? _last ?? new WmiReadings(WmiAnswer.NoAnswer, WmiAnswer.NoAnswer, WmiAnswer.NoAnswer);
            }
        }

        /// <summary>Take a query that finished off the slot. Caller holds <see cref="_lock"/>.</summary>
        private void Absorb()
        {
            var inflight = _inflight;
            if (inflight == null || !inflight.IsCompleted)
            {
                return;
            }

            // The slot is freed whether the query succeeded or faulted, so the next read can
            // launch again.
            _inflight = null;

            // A query that threw leaves no readings; the next TryRead launches a fresh attempt.
            if (inflight.Status != TaskStatus.RanToCompletion)
            {
                return;
            }

            // Replaces earlier readings even if this set is less complete.
            _last = inflight.Result;

            // A set that answered every question resets the background deadline.
            if (_last.AllAnswered)
            {
                _backgroundDeadline = BackgroundQueryDeadline;
            }
            else if (_inflightBackground)
            {
                // Doubling is capped in ticks, so 480 seconds becomes 600 seconds, not 960.
                _backgroundDeadline = TimeSpan.FromTicks(Math.Min(_backgroundDeadline.Ticks * 2, BackgroundQueryDeadlineCap.Ticks));
            }

            if (_last.IsClean)
            {
                // Only a set with every value answered and no error is cached for good; partial
                // sets stay retryable.
                _full = _last;
            }
        }

        // --- collection ---

        /// <summary>
        /// Read the three values, each with a query of its own.
        /// </summary>
        private static WmiReadings ReadMachine(bool background, TimeSpan deadline)
        {
            var cpu = Query("SELECT ProcessorId FROM Win32_Processor", "ProcessorId", background, deadline);

            // The board's serial number.
            var board = Query("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber", background, deadline);

            // The volume the OS runs from, never a fixed letter.
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
            // Without a system root the volume reads as answered with no instances, not as
            // unanswered.
            var volume = string.IsNullOrEmpty(systemRoot)
                ? WmiAnswer.Of(Array.Empty<string?>())
                : Query(
                    $"SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='{systemRoot!.TrimEnd('\\', ':')}:'",
                    "VolumeSerialNumber",
                    background,
                    deadline);

            return new WmiReadings(cpu, board, volume);
        }

        /// <summary>
        /// True when this failure reads as no answer rather than as an error. In a
        /// background launch only a timed-out status counts; other failures are
        /// recorded as errors.
        /// </summary>
        public static bool IsNoAnswer(Exception ex, bool background)
        {
            const uint WBEM_S_TIMEDOUT = 0x00040004;
            // ManagementException carries its WMI status in ErrorCode; other exceptions fall back
            // to HResult, reinterpreted as unsigned for the comparison.
            var code = (uint)(ex is ManagementException mex ? (int)mex.ErrorCode : ex.HResult);
            // A timed-out status is no answer in every launch, so a later launch always asks
            // again.
            if (code == WBEM_S_TIMEDOUT)
            {
                return true;
            }

            // Within the budget these are left unanswered, so a background launch asks again.
            return !background && code is
                0x80041045 or
                0x80041069 or
                0x80041088 or
                0x80043001;
        }

        private static WmiAnswer Query(string wql, string property, bool background, TimeSpan deadline)
        {
            try
            {
                // Each query carries its own deadline.
                var options = new System.Management.EnumerationOptions
                {
                    Timeout = deadline,
                    ReturnImmediately = true,
                    Rewindable = false,
                };

                var scope = new ManagementScope(@"root\cimv2");
                using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql), options);
                var collection = searcher.Get();

                var values = new List<string?>();
                foreach (var obj in collection)
                {
                    // Each management object is disposed as soon as its value is copied out.
                    using (obj)
                    {
                        // A property WMI returned as null stays a null element rather than being
                        // dropped, keeping positions in order.
                        values.Add(obj[property]?.ToString());
                    }
                }

                return WmiAnswer.Of(values);
            }
            catch (Exception ex) when (IsNoAnswer(ex, background))
            {
                // Left unanswered, so a later launch asks again.
                return WmiAnswer.NoAnswer;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Failures not read as no answer are recorded with their message; out-of-memory is
                // left to propagate.
                return WmiAnswer.Failed(ex.Message);
            }
        }
    }
}
