using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// Outbound signal delivery.
///
/// One actor drains <see cref="SignalQueue"/> to the endpoint. Reconnection
/// is reactive: the dispatcher has no network code, only a subscription to
/// <c>ConnectivityMonitor.StateChanged</c> — it never probes or reconnects
/// (the monitor owns transport liveness).
///
/// Lock discipline: every pass runs under one semaphore; a connectivity
/// event that finds the lock held is skipped — the in-flight pass already
/// covers it or the next transition re-fires.
/// </summary>
public sealed class SignalDispatcher : IDisposable
{
    public const string Endpoint = "/api/telemetry/incidents";
    public const int ServerErrorsBeforeQuarantine = 3;
    public const int RejectionsBeforeQuarantine = 2;

    /// <summary>Failures within this window of the previously counted one
    /// do not accumulate.</summary>
    public static readonly TimeSpan CountSpacing = TimeSpan.FromMinutes(10);

    private readonly SignalQueue _queue;
    private readonly ISignalTransport _transport;
    private readonly Func<ISignalSink> _sink;
    private readonly Func<DateTime> _utcNow;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _subscribed;
    private bool _disposed;
    private int _delivered;
    private int _quarantined;

    public SignalDispatcher(SignalQueue queue, ISignalTransport transport)
        : this(queue, transport, null, null)
    {
    }

    public SignalDispatcher(SignalQueue queue, ISignalTransport transport,
                            Func<ISignalSink>? sink, Func<DateTime>? utcNow)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(transport);
        _queue = queue;
        _transport = transport;
        _sink = sink ?? (() => SignalSink.Current);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public int Delivered
    {
        get => _delivered;
        private set => _delivered = value;
    }

    public int Quarantined
    {
        get => _quarantined;
        private set => _quarantined = value;
    }

    /// <summary>Subscribe to connectivity changes. Repeated calls are
    /// ignored.</summary>
    public void SubscribeToConnectivity()
    {
        if (_subscribed) return;
        ConnectivityMonitor.Instance.StateChanged += OnConnectivityChanged;
        _subscribed = true;
    }

    /// <summary>One delivery pass. Skipped (Task.CompletedTask) when a pass
    /// is already running or the transport is not ready.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this non-blocking. A second concurrent pass returns at once instead
        // of queueing behind the first.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return;

        List<(string Reason, int Failures)>? quarantinedNow = null;
        try
        {
            // Returning before any send means no envelope gains a failure while authentication is
            // missing.
            if (!_transport.IsReady) return;

            quarantinedNow = new List<(string, int)>();
            var state = _queue.ReadDeliveryState();
            var failures = new List<Failure>();
            int redirected = 0;
            bool canFanOut = false;
            var paths = _queue.Enumerate();

            for (int index = 0; index < paths.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                string path = paths[index];
                var (present, result) = await SendExistingEnvelope(path, ct).ConfigureAwait(false);
                if (!present)
                    continue;

                if (result.Outcome == SignalSendOutcome.Delivered)
                {
                    CompleteDelivery(path, state, failures);
                    redirected = 0;
                    continue;
                }

                if (result.Outcome is SignalSendOutcome.Rejected or SignalSendOutcome.ServerError)
                {
                    failures.Add(new Failure(path, result.StatusCode));
                    // A single failure does not stop the pass. The next envelope is still tried,
                    // and any delivery resets the streak to zero.
                    if (++redirected < 2)
                        continue;

                    // Once two envelopes in a row fail, the pass tries the newest envelope (the
                    // last path) at most once. A success there clears the streak and the loop
                    // resumes at the next index. Any other result ends the pass.
                    string fixture = paths[^1];
                    // The pass stops without the fan-out when it has already been used, or when
                    // the failing envelope is itself the last path.
                    if (canFanOut || index >= paths.Count - 1)
                        break;

                    canFanOut = true;
                    var (fixturePresent, second) = await SendExistingEnvelope(fixture, ct)
                        .ConfigureAwait(false);
                    if (!fixturePresent || second.Outcome != SignalSendOutcome.Delivered)
                        break;

                    CompleteDelivery(fixture, state, failures);
                    redirected = 0;
                    continue;
                }

                // Unavailable and Unknown outcomes end the pass. The remaining envelopes stay
                // queued for the next connectivity event.
                break;
            }

            ApplyFailures(failures, state, quarantinedNow);
            // Entries for files no longer in the queue are pruned before the state is written.
            // This covers deleted, quarantined and dropped envelopes.
            state.RetainOnly(_queue.Enumerate());
            _queue.WriteDeliveryState(state);
        }
        catch (OperationCanceledException)
        {
            // cooperative shutdown
        }
        finally
        {
            // Quarantine notices go out even when the pass was cancelled part way. The list stays
            // null only when the transport was not ready.
            if (quarantinedNow is not null)
                RecordQuarantines(quarantinedNow);
            // The gate is released only on a path where WaitAsync succeeded. An early return at
            // the top exits before the try, so a release there would exceed the count of 1.
            _gate.Release();
        }
    }

    private async Task<(bool Present, SignalSendResult Result)>
        SendExistingEnvelope(string path, CancellationToken ct)
    {
        var envelope = _queue.Read(path);
        // A null from Read means the envelope is unreadable. It is deleted and reported as not
        // present, so it never counts toward quarantine.
        if (envelope is null) // unreadable envelope: drop quietly
        {
            _queue.Delete(path);
            return (false, default);
        }

        try
        {
            return (true, await _transport.SendAsync(envelope, ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that FlushAsync can end the pass. Every other exception
            // is reported as Unavailable, which ends the pass without counting a failure.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Transport errors are treated as unavailability, not crashed.
            return (true, SignalSendResult.Unavailable(null));
        }
    }

    private void CompleteDelivery(string path, SignalDeliveryState state, List<Failure> failures)
    {
        _queue.Delete(path);
        state.Remove(Path.GetFileName(path));
        Delivered++;
        foreach (var failure in failures)
            failure.Counted = true;
    }

    private void ApplyFailures(List<Failure> failures, SignalDeliveryState state,
                               List<(string Reason, int Failures)> quarantinedNow)
    {
        var now = _utcNow();
        foreach (var failure in failures)
        {
            if (!failure.Counted)
                continue; // only failures followed by a successful delivery count

            var entry = state.Get(Path.GetFileName(failure.Path));
            // Bursts are measured against the last counted failure, not the last attempt. With a
            // 10 minute spacing, failures at 0, 4 and 11 minutes count twice: at 0 and at 11.
            if (entry.LastCountedUtc is DateTime last && now - last < CountSpacing)
                continue; // burst

            entry.Failures++;
            entry.LastCountedUtc = now;
            // A null status code falls to the rejection limit. Server errors need 3 counted
            // failures and rejections need 2.
            int limit = failure.StatusCode is >= 500
                ? ServerErrorsBeforeQuarantine
                : RejectionsBeforeQuarantine;
            if (entry.Failures >= limit)
            {
                var path = failure.Path;
                // The envelope is read before it is moved so that its ErrorCode can be checked.
                // This stops a notice about a quarantine from itself being reported again.
                var envelope = _queue.Read(failure.Path);
                var reason = $"http_{failure.StatusCode}_x{entry.Failures}";
                QuarantineDelivery(path, envelope, reason, state, quarantinedNow);
            }
        }
    }

    private void QuarantineDelivery(string path, SignalEnvelope? envelope, string reason,
                                    SignalDeliveryState state,
                                    List<(string Reason, int Failures)> quarantinedNow)
    {
        // When Quarantine returns false, the delivery state and the counters are left unchanged.
        if (!_queue.Quarantine(path, reason, out int failures))
            return;

        state.Remove(Path.GetFileName(path));
        Quarantined++;

        // A quarantined quarantine notice is parked locally but not reported again.
        if (!string.Equals(envelope?.ErrorCode, "signal-quarantine",
                           StringComparison.Ordinal))
        {
            quarantinedNow.Add((reason, failures));
        }
    }

    private void RecordQuarantines(List<(string Reason, int Failures)> quarantinedNow)
    {
        if (quarantinedNow.Count == 0) return;
        try
        {
            // The sink is resolved once per pass, when notices are emitted, not at construction.
            var sink = _sink();
            foreach (var (reason, failures) in quarantinedNow)
            {
                // The text says "server failures" even for 4xx quarantines, because the count
                // comes from Quarantine whatever the status class.
                string count = $"; consecutive server failures: {failures}";
                sink.Accept(new SignalDraft(SignalKinds.LoggedError, SignalSources.ApiClient)
                {
                    Severity = SignalSeverities.Warning,
                    Summary = "Signal quarantined: " + reason + count,
                    ErrorCode = "signal-quarantine"
                });
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Delivery bookkeeping wins over local telemetry.
        }
    }

    private Task FlushFromConnectivityAsync() => FlushAsync();

    private sealed class Failure(string path, int? statusCode)
    {
        public string Path { get; } = path;
        public int? StatusCode { get; } = statusCode;
        public bool Counted { get; set; }
    }

    private void OnConnectivityChanged(object? sender, ConnectivityState state)
    {
        // Only transitions to Online start a pass. The flush runs on the thread pool, and its task
        // is discarded.
        if (state != ConnectivityState.Online || _disposed) return;

        // Never block the ConnectivityMonitor heartbeat task on the network.
        _ = Task.Run(FlushFromConnectivityAsync);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_subscribed)
        {
            ConnectivityMonitor.Instance.StateChanged -= OnConnectivityChanged;
            _subscribed = false;
        }
        // Once the gate is disposed, a flush already queued by Task.Run fails in WaitAsync. The
        // _disposed check only filters events that arrive later.
        _gate.Dispose();
    }
}

public readonly record struct SignalSendResult(SignalSendOutcome Outcome, int? StatusCode)
{
    public static SignalSendResult Delivered() => new(SignalSendOutcome.Delivered, null);
    public static SignalSendResult Unavailable(int? statusCode)
        => new(SignalSendOutcome.Unavailable, statusCode);

    public static SignalSendResult FromStatus(bool success, int statusCode)
    {
        if (success) return Delivered();
        // statusCode <= 0 (no HTTP response) and 408/429 are hold-and-retry:
        // unavailability burns no failure budget. A 429 is a rate-limit hold:
        // the server is reachable but not taking signals right now.
        if (statusCode <= 0 || statusCode == 408 || statusCode == 429)
            return Unavailable(statusCode > 0 ? statusCode : null);
        if (statusCode >= 500) return new(SignalSendOutcome.ServerError, statusCode);
        if (statusCode >= 400) return new(SignalSendOutcome.Rejected, statusCode);
        // Codes from 1 to 399 on a failed response map to Unknown, which the dispatcher treats as
        // a reason to stop the pass.
        return new(SignalSendOutcome.Unknown, statusCode);
    }
}

/// <summary>Delivery seam the dispatcher sends through.</summary>
public interface ISignalTransport
{
    /// <summary>Send is attempted only when true (a queue head is never
    /// poisoned during a configuration gap).</summary>
    bool IsReady => true;

    /// <summary>Must not throw: transport/serialization errors map to
    /// <see cref="SignalSendOutcome.Unavailable"/>.</summary>
    Task<SignalSendResult> SendAsync(SignalEnvelope envelope, CancellationToken ct);
}

/// <summary>
/// Transport that posts envelopes to the incident endpoint through the
/// shared <see cref="ApiClient.IxveLorApiClient"/>; its IsReady reflects
/// the client's authentication state on every read.
/// </summary>
public sealed class ApiSignalTransport : ISignalTransport
{
    private readonly ApiClient.IxveLorApiClient _apiClient;
    private readonly Func<string?> _apiHost;

    public ApiSignalTransport(ApiClient.IxveLorApiClient apiClient)
        : this(apiClient, () => new SignalContext().ApiHost)
    {
    }

    public ApiSignalTransport(ApiClient.IxveLorApiClient apiClient, Func<string?> apiHost)
    {
        ArgumentNullException.ThrowIfNull(apiClient);
        ArgumentNullException.ThrowIfNull(apiHost);
        _apiClient = apiClient;
        _apiHost = apiHost;
    }

    /// <summary>
    /// Holding a refresh token alone counts as ready, so a pass can start while the access token is
    /// expired.
    /// </summary>
    public bool IsReady => _apiClient.IsAuthenticated || _apiClient.HasRefreshToken;

    public async Task<SignalSendResult> SendAsync(SignalEnvelope envelope, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Only plug-in incidents without metadata (the plug-in writes to the
        // queue without knowing the API host) are stamped with the API host at
        // send; all others keep the metadata they were captured with.
        using var _ = SignalFunnels.SuppressLoggerFunnel();
        // The host is resolved lazily and only for this case. If the resolver throws, the metadata
        // is built with a null host.
        if (envelope.Source == SignalSources.Plugin
            && string.IsNullOrWhiteSpace(envelope.Metadata))
        {
            envelope.Metadata = SignalSink.BuildMetadata(ApiHost());
        }
        // The timestamp is set on every attempt, so a retried envelope carries the time of its
        // latest send.
        envelope.ClientSentAtUtc = DateTime.UtcNow;

        var response = await _apiClient.PostAsync<SignalAcceptedResponse>(
            SignalDispatcher.Endpoint, envelope, ct).ConfigureAwait(false);
        return SignalSendResult.FromStatus(response.IsSuccess, response.StatusCode);
    }

    private string? ApiHost()
    {
        try { return _apiHost(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }
}

public sealed class SignalAcceptedResponse
{
    public bool Success { get; set; }
    public Guid IncidentId { get; set; }
    public string? Message { get; set; }
}
