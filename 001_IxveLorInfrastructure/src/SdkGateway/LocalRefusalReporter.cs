using System;
using System.Collections.Generic;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Localization;

#nullable enable

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Maps a verdict's <see cref="VerdictOrigin"/> (where the refusal came from) onto a
/// Gateway diagnostics signal kind, under a per-refusal-class throttle.
///
/// Best-effort: it carries NO license state, key, envelope or machine/hardware
/// identifier — only the origin's kind, the refusal code, the caller's product id and
/// its reported SDK version.
/// </summary>
public sealed class LocalRefusalReporter
{
    /// <summary>
    /// The window inside which an identical (product key, code) refusal only
    /// INCREMENTS a local counter instead of emitting a second signal — one per class
    /// per window, so a hot refusal loop cannot flood the transport queue.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The caller-version bucket a host falls back to when it reported no SDK version.
    /// </summary>
    public const string UnknownSdkVersion = "unknown";

    /// <summary>
    /// Resolved on every report rather than captured once, so a sink wired after construction is
    /// still picked up.
    /// </summary>
    private readonly Func<ISignalSink> _sink;
    private readonly Func<DateTime> _utcNow;
    private readonly object _gate = new();
    private readonly Dictionary<(string ProductKey, string Code), Entry> _entries = new();

    public LocalRefusalReporter(Func<ISignalSink>? sink = null, Func<DateTime>? utcNow = null)
    {
        // The default reads SignalSink.Current at emit time; a test can inject its own sink and
        // clock instead.
        _sink = sink ?? (static () => SignalSink.Current);
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
    }

    /// <summary>
    /// The signal kind for a verdict origin, or null when the origin deserves no
    /// dedicated kind.
    /// </summary>
    public static string? KindFor(VerdictOrigin origin) => origin switch
    {
        VerdictOrigin.Memory => SignalKinds.LocalRefusalMemory,
        VerdictOrigin.Lease => SignalKinds.LocalRefusalLease,
        VerdictOrigin.TimeInference => SignalKinds.LocalRefusalTimeInference,
        VerdictOrigin.SignedRefusal or VerdictOrigin.Envelope => SignalKinds.LocalRefusalSigned,
        VerdictOrigin.Signing => SignalKinds.LocalRefusalSigning,
        _ => null
    };

    /// <summary>
    /// Reports one local-origin refusal. <paramref name="productKey"/> +
    /// <paramref name="code"/> key the per-class throttle; <paramref name="productId"/> is
    /// attached to the emitted signal when the caller identified its product.
    /// Never throws: a telemetry gap must not break a licensing decision.
    /// </summary>
    public void Report(
        VerdictOrigin origin,
        string? productKey,
        Guid productId,
        string? code,
        string? sdkVersion)
    {
        // Origins with no dedicated kind return before touching the throttle, so they neither emit
        // nor count.
        var kind = KindFor(origin);
        if (kind is null) return;

        // A blank code collapses into the not-activated reason, so null, empty and whitespace
        // codes share one throttle class.
        var resolvedCode = string.IsNullOrWhiteSpace(code)
            ? RefusalWriter.ReasonProductNotActivated
            : code!;

        int occurrences;
        lock (_gate)
        {
            var now = _utcNow();
            // A null product key shares the empty-string bucket, so unidentified callers throttle
            // together per code.
            var key = (productKey ?? string.Empty, resolvedCode);
            // The window is fixed from its first emission, not sliding: repeats inside it never
            // extend it, so a steady loop still emits once per ten minutes.
            if (_entries.TryGetValue(key, out var entry) && now - entry.WindowStarted < Window)
            {
                // Within the window: count it locally, emit NOTHING.
                entry.Count++;
                // Returning inside the lock skips the emit entirely; only the counter moves.
                return;
            }

            // Occurrences carries the suppressed repeats forward: nine silent hits in the last
            // window plus this one reports 10. A first-ever refusal reports 1.
            occurrences = 1 + (entry?.Count ?? 0);
            // A fresh entry resets the count to zero and restarts the window at this emission.
            _entries[key] = new Entry { WindowStarted = now };
        }

        // A host that reported no SDK version falls back to the canonical "unknown" bucket.
        var reportedSdkVersion = string.IsNullOrWhiteSpace(sdkVersion)
            ? UnknownSdkVersion
            : sdkVersion!;

        // The sink call sits outside the lock, so a slow or faulting sink never blocks other
        // reporters.
        try
        {
            _sink().Accept(new SignalDraft(kind, SignalSources.SdkGateway)
            {
                Severity = SignalSeverities.Warning,
                Summary = AppStrings.Format(AppText.LocalRefusalSummary, resolvedCode, reportedSdkVersion),
                ErrorCode = resolvedCode,
                ProductId = productId == Guid.Empty ? null : productId,
                SdkVersion = reportedSdkVersion,
                Occurrences = occurrences
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // No sink wired / sink faulted — telemetry must never break a decision.
        }
    }

    private sealed class Entry
    {
        public DateTime WindowStarted;
        public int Count;
    }
}
