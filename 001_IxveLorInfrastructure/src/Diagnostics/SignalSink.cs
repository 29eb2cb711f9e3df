using System.Diagnostics;
using System.Text.Json;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// Takes a <see cref="SignalDraft"/>, makes it safe and small, and puts it in the
/// <see cref="SignalQueue"/>. Nothing else.
///
/// Three failure modes:
///
/// <b>Telemetry must not crash the product.</b> If the user's disk is full or the queue
/// is unwritable, we drop the report and count it. Every failure is swallowed HERE and
/// metered through <see cref="SuppressedFailures"/>.
///
/// <b>Re-entrancy.</b> Writing a report is I/O, and I/O can throw. If that throw were
/// routed back into the error pipeline it would try to write a report about not being
/// able to write a report. The guard below stops the loop; the cost is that we cannot
/// report that we cannot report, which is the right trade-off.
///
/// <b>Storms.</b> A loop that throws once per frame must not fill the queue and the disk.
/// Identical failures within <see cref="CoalescingWindow"/> collapse into one envelope
/// with a count, which is updated in place instead of adding new files.
/// </summary>
public sealed class SignalSink : ISignalSink
{
    public const string ApiHostMetadataKey = "apiHost";

    /// <summary>
    /// Identical failures inside this window collapse into one envelope.
    ///
    /// Long enough that a render loop does not consume the queue, short enough
    /// that a problem which comes back later is a new report with its own number.
    /// </summary>
    public static readonly TimeSpan CoalescingWindow = TimeSpan.FromMinutes(1);

    // How long to wait for the dedup lock.
    //
    // Accept can be called from the UI thread, so waiting forever on a lock held by a caller
    // stuck on a wedged disk would wedge the UI. On a miss we drop the report and count it.
    // Dropping is still strictly better than waiting.
    private const int DeduplicationLockTimeoutMs = 50;

    private const int MaxSummaryLength = 500;

    private const int MaxCauseChainLength = 500;

    private const int MaxCauseDepth = 8;

    // Set while we are inside Accept. Catches recursion within one thread; see below.
    [ThreadStatic]
    private static bool t_accepting;

    private static ISignalSink s_current = NullSignalSink.Instance;

    private readonly SignalQueue _queue;
    private readonly object _gate = new();
    private readonly Dictionary<string, CoalescingEntry> _coalescing = new(StringComparer.Ordinal);
    private readonly ISignalContext _context;
    private readonly Func<DateTime> _utcNow;

    private Guid? _lastReportId;

    private int _suppressedFailures;
    private int _droppedForBusyDisk;
    private int _coalescedRepeats;

    public SignalSink(SignalQueue queue, ISignalContext context, Func<DateTime>? utcNow = null)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(context);

        _queue = queue;
        _context = context;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// The sink every package reports through. A <see cref="NullSignalSink"/> until one is installed.
    /// </summary>
    public static ISignalSink Current
    {
        get => s_current;
        private set => s_current = value;
    }

    /// <summary>Failures swallowed inside <see cref="Accept"/>.</summary>
    public int SuppressedFailures => Volatile.Read(ref _suppressedFailures);

    public int DroppedForBusyDisk => Volatile.Read(ref _droppedForBusyDisk);

    public int CoalescedRepeats => Volatile.Read(ref _coalescedRepeats);

    /// <summary>
    /// The newest envelope this session wrote, or, if it has written none, the newest one
    /// still readable in the queue; <c>null</c> if there is none.
    /// </summary>
    public Guid? LastReportId
    {
        get
        {
            // A value from this session wins over the queue scan, so a repeat that only updated an
            // older file does not change the answer.
            if (_lastReportId.HasValue)
            {
                return _lastReportId;
            }

            IReadOnlyList<string> paths = _queue.Enumerate();
            // Walks from the end so the newest readable path wins; unreadable entries are skipped
            // rather than ending the search.
            for (int index = paths.Count - 1; index >= 0; index--)
            {
                SignalEnvelope? envelope = _queue.Read(paths[index]);
                if (envelope is not null)
                {
                    return envelope.ReportId;
                }
            }

            return null;
        }
    }

    public static void Install(ISignalSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        Current = sink;
    }

    public static void Uninstall() => Current = NullSignalSink.Instance;

    public void Accept(SignalDraft draft)
    {
        // Re-entrancy guard. If building or writing the report itself throws and that
        // exception is routed back here, we would loop forever. The cost of refusing is
        // one unreported failure.
        if (t_accepting || draft is null)
        {
            return;
        }

        // The flag is per thread, so two threads may both be inside Accept at once; the gate in
        // Record serializes them.
        t_accepting = true;
        try
        {
            Record(draft);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Even sanitization failed. Count it instead of letting it escape.
            Interlocked.Increment(ref _suppressedFailures);
        }
        finally
        {
            t_accepting = false;
        }
    }

    private void Record(SignalDraft draft)
    {
        DateTime now = _utcNow();

        // The fingerprint identifies the CLASS of failure, not this instance of it: the same bug
        // whether it strikes once or three hundred times.
        //
        // For an aggregate we fingerprint its first inner exception.
        Exception? root = draft.Exception is AggregateException aggregate
            ? aggregate.Flatten().InnerExceptions.FirstOrDefault() ?? draft.Exception
            : draft.Exception;

        string? exceptionType = root?.GetType().FullName;
        string? stack = root?.StackTrace;

        // The inner exceptions are appended to the stored stack trace, but the fingerprint is
        // computed from the outer stack alone.
        string? chain = root == null ? null : CauseChain(root);
        // When there is no chain this keeps the raw stack, which may be null for an exception that
        // was never thrown; BuildEnvelope's sanitizer passes null through.
        string stackAndChain = string.IsNullOrEmpty(chain) ? stack! : stack + chain;
        string fingerprint = SignalFingerprint.Compute(
            draft.Kind, exceptionType, stack,
            _context.ProductKey, _context.PanelBuild, SignalFingerprint.Discriminator(draft));

        // Dedup lives in the process, not the queue folder. The first report for a given
        // fingerprint writes its own file, and only repeats within the window fold onto it.
        if (!Monitor.TryEnter(_gate, DeduplicationLockTimeoutMs))
        {
            // Another caller owns the dedup lock. Diagnostics must not be able to hang the app,
            // so the report is dropped and counted.
            Interlocked.Increment(ref _droppedForBusyDisk);
            return;
        }

        try
        {
            // Occurrences below one still count as one repeat, so a draft with zero or a negative
            // count never shrinks the stored total.
            if (TryCoalesce(fingerprint, now, Math.Max(1, draft.Occurrences)))
            {
                return;
            }

            SignalEnvelope envelope = BuildEnvelope(draft, fingerprint, exceptionType, stackAndChain, now);

            string? path = _queue.Write(envelope);

            if (path is not null)
            {
                // Only a file that was actually written is cached; a failed write leaves no entry,
                // so the next identical report tries to write again instead of folding onto
                // nothing.
                _coalescing[fingerprint] = new CoalescingEntry(path, envelope, now);
                // Set under the gate together with the cache entry, so LastReportId reflects only
                // envelopes that reached the queue.
                _lastReportId = envelope.ReportId;
            }
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }

    private bool TryCoalesce(string fingerprint, DateTime now, int additional)
    {
        if (!_coalescing.TryGetValue(fingerprint, out CoalescingEntry? existing))
        {
            return false;
        }

        // The window is measured from the first write, not the last repeat, because At is never
        // refreshed: a failure repeating every second still starts a new envelope once a minute
        // has passed since it was first written.
        if (now - existing.At > CoalescingWindow)
        {
            // Expired: forget it so the next report writes a fresh envelope.
            _coalescing.Remove(fingerprint);
            return false;
        }

        // Count the recurrence and write it over the existing file.
        existing.Envelope.Occurrences += additional;
        // The envelope object is shared with the cache entry, so this mutation is what the next
        // Update writes; the occurrence time moves forward while the file path stays the same.
        existing.Envelope.OccurredAtUtc = now;

        if (!_queue.Update(existing.Path, existing.Envelope))
        {
            // File is gone or replaced — the cached path is stale. Forget it and let the
            // next report write a fresh envelope rather than resurrect a moved file.
            _coalescing.Remove(fingerprint);
            return false;
        }

        // Counted only after the file update succeeds, so CoalescedRepeats never includes repeats
        // that were lost.
        Interlocked.Increment(ref _coalescedRepeats);
        return true;
    }

    private SignalEnvelope BuildEnvelope(
        SignalDraft draft, string fingerprint, string? exceptionType, string? stackAndChain, DateTime now)
    {
        string summary = BuildSummary(draft, exceptionType);

        var envelope = new SignalEnvelope
        {
            Fingerprint = fingerprint,
            Kind = draft.Kind,
            Source = draft.Source,
            Type = ResolveType(draft),
            Severity = draft.IsFatal ? SignalSeverities.Fatal : draft.Severity ?? DefaultSeverity(draft),
            Summary = summary,
            Route = SanitizeOneLine(draft.Route),
            StatusCode = draft.StatusCode,
            ErrorCode = SanitizeOneLine(draft.ErrorCode),
            Details = SanitizeOneLine(draft.Exception?.Message),
            StackTrace = SanitizeOneLine(stackAndChain),
            IsOffline = draft.IsOnline == false || !_context.IsOnline,
            OccurredAtUtc = now,
            Occurrences = Math.Max(1, draft.Occurrences),

            MachineIdHash = _context.MachineIdHash,
            SdkVersion = string.IsNullOrWhiteSpace(draft.SdkVersion) ? SignalEnvelope.CurrentSdkVersion : draft.SdkVersion,
            ProductId = draft.ProductId,
            PanelBuild = _context.PanelBuild,
            IsUnsignedBuild = _context.IsUnsignedBuild,
            HostApp = _context.HostApp,
            HostVersion = _context.HostVersion,
            HostReleaseCode = _context.HostReleaseCode,
            Os = _context.Os,
            DotNetVersion = _context.DotNetVersion,
            Locale = _context.Locale,
            ClientApp = _context.ClientApp,
            Metadata = BuildMetadata(_context.ApiHost)
        };

        return envelope;
    }

    private static string BuildSummary(SignalDraft draft, string? exceptionType)
    {
        string? summary = draft.Summary;

        if (string.IsNullOrWhiteSpace(summary))
        {
            summary = draft.Kind switch
            {
                SignalKinds.ApiFailure => $"{draft.StatusCode} {draft.ErrorCode} {draft.Route}",

                SignalKinds.Offline => draft.IsOnline.GetValueOrDefault()
                    ? "An unexpected error occurred while the panel was online."
                    : "A network error occurred while the panel was offline.",

                _ => exceptionType ?? draft.Kind
            };
        }

        // Sanitized before masking, then cut to 500 characters; a summary of 600 characters
        // becomes exactly its first 500.
        string sanitized = Mask(SanitizeOneLine(summary) ?? string.Empty);

        return sanitized.Length <= MaxSummaryLength
            ? sanitized
            : sanitized[..MaxSummaryLength];
    }

    private static string CauseChain(Exception root)
    {
        var builder = new System.Text.StringBuilder();

        Exception? inner = root.InnerException;
        // At most eight inner exceptions are walked, which also stops a cyclic InnerException
        // chain from looping forever.
        for (int depth = 0; inner is not null && depth < MaxCauseDepth; inner = inner.InnerException, depth++)
        {
            string link = Environment.NewLine + "---> "
                          + inner.GetType().FullName + ": " + inner.Message + Environment.NewLine
                          + (inner.StackTrace ?? "(no stack trace)");

            builder.Append(SanitizeOneLine(link));

            // Already at what we keep; the rest would be truncated anyway.
            if (builder.Length >= MaxCauseChainLength)
            {
                break;
            }
        }

        // The length check in the loop can overshoot by one whole link, so the text is cut back to
        // 500 and an ellipsis marks the cut, making the result up to 501 characters.
        if (builder.Length > MaxCauseChainLength)
        {
            builder.Length = MaxCauseChainLength;
            builder.Append('…');
        }

        return builder.ToString();
    }

    private static string Mask(string value)
    {
        return value
            .Replace(SensitiveDataMarker.Open, SensitiveDataMarker.Replacement, StringComparison.Ordinal)
            .Replace(SensitiveDataMarker.Close, SensitiveDataMarker.Replacement)
            .Replace(SensitiveDataMarker.Separator, SensitiveDataMarker.Replacement);
    }

    private static string? SanitizeOneLine(string? value) =>
        string.IsNullOrEmpty(value) ? value : EnvironmentSnapshotCollector.Collapse(LogMasking.Sanitize(value));

    /// <summary>
    /// Known kinds keep their dedicated <c>type</c>; an API error that never got a server answer
    /// is a network error. Everything else gets the generic type.
    /// </summary>
    private static string ResolveType(SignalDraft draft) => draft.Kind switch
    {
        SignalKinds.Crash => SignalEnvelope.TypeCrash,
        SignalKinds.Offline => SignalEnvelope.TypeNetworkError,
        SignalKinds.ApiFailure => IsTransportFailure(draft) ? SignalEnvelope.TypeNetworkError : SignalEnvelope.TypeSignal,
        _ => SignalEnvelope.TypeSignal
    };

    /// <summary>
    /// The metadata the record carries, as JSON, and only when there is something to carry.
    /// Internal so tests can ask for exactly the string the product sends.
    /// </summary>
    internal static string? BuildMetadata(string? apiHost)
    {
        // Whitespace-only hosts count as absent, so the envelope carries null metadata rather than
        // an empty JSON object.
        if (string.IsNullOrWhiteSpace(apiHost))
        {
            return null;
        }

        return JsonSerializer.Serialize(
            new Dictionary<string, string> { [ApiHostMetadataKey] = apiHost });
    }

    /// <summary>The two conditions that mean "the call never produced a server answer".</summary>
    private static bool IsTransportFailure(SignalDraft draft)
    {
        // A missing status and a zero status both mean no response arrived; the error code
        // comparison ignores case.
        return draft.StatusCode is null or 0
               || string.Equals(draft.ErrorCode, ApiClient.TransportFailure.NetworkErrorCode, StringComparison.OrdinalIgnoreCase);
    }

    private static string DefaultSeverity(SignalDraft draft) => draft.Kind switch
    {
        SignalKinds.Crash => SignalSeverities.Fatal,
        SignalKinds.Offline => SignalSeverities.High,
        _ => SignalSeverities.Medium
    };

    private sealed class CoalescingEntry
    {
        public CoalescingEntry(string path, SignalEnvelope envelope, DateTime at)
        {
            Path = path;
            Envelope = envelope;
            At = at;
        }

        public string Path { get; }

        public SignalEnvelope Envelope { get; }

        public DateTime At { get; }
    }
}
