/*
 * Keeps a local outbox of legal decisions, a per-user overview cache and product-to-studio
 * bindings in step with the agreements server, and deletes unsent usage files for studios that
 * declined telemetry. Every public entry point takes the same semaphore and then runs the private
 * cycle. The cycle purges usage files, pushes outbox entries, refetches the overview, finalizes
 * acknowledged files, resolves bindings and purges again, in that order. Acknowledged outbox files
 * move through in-memory, path-keyed collections that keep them out of export until they are
 * deleted. Export, overview and binding calls each have their own retry-after timestamp and
 * failure counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.CloudSettings;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Telemetry;

namespace IxveLor.Infrastructure.Legal;

/// <summary>
/// Reconciles the legal-agreements state for the current logged-in user:
/// <para><b>Export:</b> POST the local outbox (this user's decisions plus anonymous ones) in batches.
/// Acked entries are deleted once the overview has been re-fetched; entries whose product has no
/// binding yet are kept until the binding resolves. A 400 on a batch re-posts its entries one by one.</para>
/// <para><b>Import:</b> while logged in, GET the overview and cache its raw bytes per user.</para>
/// <para><b>Bindings:</b> product keys of pending entries and binding requests are resolved to studios
/// through cloud settings (batches of <see cref="ResolveBatchSize"/>) and written to
/// <see cref="CloudSettingsStore"/>.</para>
/// <para>One inflight (<see cref="_gate"/>); server retry-after and exponential backoff throttle failed calls.</para>
/// </summary>
public class AgreementSyncService
{
    /// <summary>
    /// Export batches hold at most 50 entries, and the overview counts as stale 600 seconds (10
    /// minutes) after the last fetch.
    /// </summary>
    private const int ExportBatchSize       = 50;
    private const int OverviewRefreshSeconds = 600;
    /// <summary>
    /// Export and overview backoff start at 5 minutes and double with each failed attempt, up to
    /// the 6-hour cap applied in ComputeBackoffMs.
    /// </summary>
    private const int ApiRetryInitialDelayMs = 300_000;
    private const int ApiRetryMaxDelayMs    = 21_600_000; // 6h
    private const string DecisionsBundleDir = "decisions";
    /// <summary>
    /// Binding resolution sends at most 20 product keys per request and backs off from 5 seconds up
    /// to 5 minutes.
    /// </summary>
    private const int ResolveBatchSize    = 20;
    private const int ResolveBackoffMs    = 5_000;
    private const int ResolveBackoffMaxMs = 300_000;

    private readonly AgreementsApiClient _apiClient;
    private readonly CloudSettingsApiClient _bindingsClient;
    private readonly ILogger _logger;

    /// <summary>
    /// Consecutive-failure counts for overview fetch, decision export and binding resolve; each
    /// count picks the next backoff delay and is reset to zero on a success.
    /// </summary>
    private int _pullRetryCount;
    private int _pushRetryCount;
    private int _resolveRetryCount;

    // Set when decisions were acked since the cycle started; forces the next overview refresh.
    private bool _decisionsPushed;

    /// <summary>
    /// DateTime.MinValue means never fetched for _overviewFetchedUtc, and no pending wait for the
    /// retry-after timestamps, because UtcNow is always later.
    /// </summary>
    private DateTime _overviewFetchedUtc = DateTime.MinValue;
    private DateTime _overviewRetryAfterUtc = DateTime.MinValue;
    private DateTime _pushRetryAfterUtc = DateTime.MinValue;

    // Outbox files acked by the server, deleted after the next successful overview refresh.
    private readonly List<string> _outboxToDelete = [];
    /// <summary>
    /// All three maps are keyed by outbox file path with ordinal comparison. _ackedProductKeys
    /// holds acked entries that carry a product key; _awaitingBinding holds acked files kept on
    /// disk until their binding exists; _refusedAwaitingBinding holds refused not-now files kept
    /// until the studio's state settles.
    /// </summary>
    private readonly Dictionary<string, BindingKey> _ackedProductKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BindingKey> _awaitingBinding = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RefusedDecisionKey> _refusedAwaitingBinding = new(StringComparer.Ordinal);
    /// <summary>
    /// Earliest time the next binding resolve may run; ScheduleResolveRetry sets it and any
    /// successful chunk clears it.
    /// </summary>
    private DateTime _resolveRetryAfterUtc = DateTime.MinValue;

    // One serialized reconcile flow per process: the backoff state above is shared mutable state.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// A null logger falls back to a default logger named after the class; a null API client throws
    /// at once.
    /// </summary>
    public AgreementSyncService(
        AgreementsApiClient apiClient,
        CloudSettingsApiClient bindingsClient,
        ILogger? logger = null)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _bindingsClient = bindingsClient ?? throw new ArgumentNullException(nameof(bindingsClient));
        _logger = logger ?? LoggerFactory.Default.CreateLogger(nameof(AgreementSyncService));
    }

    /// <summary>
    /// True when the file is held back from export until a product binding resolves, whether the
    /// server acked it or refused it.
    /// </summary>
    private bool IsAwaitingBinding(string path)
        => _awaitingBinding.ContainsKey(path) || _refusedAwaitingBinding.ContainsKey(path);

    /// <summary>
    /// Runs one cycle without forcing the overview. Returns true when no exportable decision
    /// remains and no export backoff is in effect; concurrent callers wait their turn at the gate.
    /// </summary>
    public async Task<bool> RunCycleAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return (await _runCycleAsync(false).ConfigureAwait(false)).Settled;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Runs a cycle under the gate and invokes <paramref name="action"/> only when nothing is left to export.</summary>
    internal async Task RunAfterSyncAsync(Func<Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The action runs while the gate is still held, so it must not call RunCycleAsync or
            // any other gate-taking method of this instance: SemaphoreSlim is not reentrant, and
            // such a call would wait forever.
            if ((await _runCycleAsync(false).ConfigureAwait(false)).Settled)
                await action().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Cycle body; callers must already hold _gate. forceOverview bypasses the staleness and
    /// retry-after checks in RefreshOverviewAsync.
    /// </summary>
    private async Task<(bool Settled, bool CacheRefreshed)> _runCycleAsync(bool forceOverview)
    {
        var session = CloudSettingsStore.ReadSession();
        // Only a logged-in session yields a user for network work. sessionUserId keeps the user id
        // of a session in any state, so that user's outbox entries and usage files are still
        // considered.
        Guid? loggedInUserId = session != null && session.State == LegalWire.SessionStateLoggedIn
            ? session.UserId
            : null;
        Guid? sessionUserId = session?.UserId;

        // Purging before the login check means usage files are cleaned up even when no user is
        // logged in.
        PurgeCountersOfRevokedStudios(sessionUserId);

        if (!loggedInUserId.HasValue)
        {
            // While logged out nothing is sent; the result only reports whether anonymous entries
            // or this session user's entries still wait for export.
            bool pending = LegalFiles.ReadOutbox()
                .Any(e => (e.UserId is null || e.UserId == sessionUserId) && !IsAwaitingBinding(e.FilePath));
            return (!pending, false);
        }

        // Reset on every cycle, so only acks from this cycle's push force the overview refresh
        // that follows.
        _decisionsPushed = false;
        await PushDecisionsAsync(loggedInUserId.Value).ConfigureAwait(false);

        bool cacheRefreshed = await RefreshOverviewAsync(loggedInUserId.Value, forceOverview).ConfigureAwait(false);
        // Acked files are deleted only after the refreshed cache has been written, so the cache
        // already reflects those decisions by the time their local copies disappear.
        if (cacheRefreshed)
            FinalizeAckedEntries();

        await ReconcileBindingRequestsAsync(loggedInUserId.Value).ConfigureAwait(false);

        // The second purge sees the freshly cached overview and any bindings written during
        // reconciliation.
        PurgeCountersOfRevokedStudios(loggedInUserId);

        bool hasPending = LegalFiles.ReadOutbox()
            .Any(e => (e.UserId is null || e.UserId == loggedInUserId) && !IsAwaitingBinding(e.FilePath));
        // Files that were acked but still sit in _outboxToDelete count as pending here, so an ack
        // without a successful overview refresh leaves the cycle unsettled. Settled also requires
        // the export retry-after time to have passed.
        return (!hasPending && DateTime.UtcNow >= _pushRetryAfterUtc, cacheRefreshed);
    }

    /// <summary>
    /// User-initiated submit of one panel decision (Accept or NotNow). Posts ONE decision via
    /// <see cref="AgreementsApiClient.PostDecisionsAsync"/>; unless the server rejects it, a cycle
    /// with a forced overview refresh follows so the returned studio reflects the new state.
    /// </summary>
    /// <param name="studioId">The studio the decision applies to.</param>
    /// <param name="granted">Is the associated agreement accepted?</param>
    /// <returns>The outcome, or <c>null</c> if the post failed.</returns>
    public virtual async Task<UserPanelDecisionOutcome?> SubmitUserPanelDecisionAsync(Guid studioId, bool granted)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await _submitUserPanelDecisionAsync(studioId, granted).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UserPanelDecisionOutcome?> _submitUserPanelDecisionAsync(Guid studioId, bool granted)
    {
        // The client-generated id lets the single result be picked out of the response.
        var clientOpId = Guid.NewGuid();

        var request = new AgreementsApiClient.AgreementDecisionsRequestDto
        {
            Decisions = { new AgreementsApiClient.AgreementDecisionDto
            {
                ClientOpId = clientOpId,
                StudioId   = studioId,
                Kind       = granted
                    ? LegalWire.RowKindUserPanelAccepted
                    : LegalWire.RowKindUserPanelNotNow,
                Source     = LegalWire.RowSourceClient,
                DecidedAtUtc = DateTime.UtcNow,
            } },
        };

        // Posted directly, bypassing the outbox and the export backoff; a failed post returns null
        // and nothing is stored locally for a later retry.
        var response = await _apiClient.PostDecisionsAsync(request).ConfigureAwait(false);
        if (!response.IsSuccess || response.Data == null)
        {
            _logger.Debug("User-panel decision failed: " + (response.ErrorCode ?? response.StatusCode.ToString()) + ".");
            return null;
        }

        // A missing result is not treated as a rejection: the cycle still runs, and the outcome
        // carries a null Result.
        AgreementsApiClient.AgreementDecisionResultDto? result = response.Data.Results.FirstOrDefault(r => r.ClientOpId == clientOpId);
        if (result != null && result.Status == LegalWire.DecisionStatusRejected)
            return new UserPanelDecisionOutcome(result, null, true);

        // The forced cycle refetches the overview even inside the 10-minute window or during a
        // retry-after wait.
        var (_, cacheRefreshed) = await _runCycleAsync(true).ConfigureAwait(false);
        if (!cacheRefreshed)
        {
            _logger.Debug("User-panel decision submitted; overview cache was not refreshed.");
            return new UserPanelDecisionOutcome(result, null, false);
        }

        // Reads the cache file the cycle just wrote and picks out this studio. Studio stays null
        // when the user has no cache, the file cannot be parsed, or the studio is absent.
        Guid? userId = CloudSettingsStore.ReadSession()?.UserId;
        AgreementsApiClient.AgreementStudioDto? studio = null;
        try
        {
            if (userId.HasValue && LegalFiles.CacheExists(userId.Value))
                studio = AgreementsApiClient.ParseOverview(File.ReadAllBytes(LegalFiles.ResolveFile(userId.Value)))
                                            .Studios.FirstOrDefault(s => s.StudioId == studioId);
        }
        catch (Exception)
        {
            // Best-effort presentation: the caller falls back to a fresh fetch.
        }
        return new UserPanelDecisionOutcome(result, studio, true);
    }

    public virtual async Task<ProductAgreementAcceptanceOutcome?> SubmitProductAgreementAcceptanceAsync(
        Guid studioId, string agreementCode, string textSha256, string title,
        string? telemetryKind, bool telemetryIsDefaultNo = false)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A default "no" is only sent while the studio's telemetry is still undecided.
            bool dropTelemetry = telemetryKind == LegalWire.RowKindUserPanelNotNow & telemetryIsDefaultNo;
            // IsTelemetryUndecidedAsync makes network calls (an export push and an overview GET);
            // any failure there counts as decided, which drops the default no.
            if (dropTelemetry)
                dropTelemetry = !await IsTelemetryUndecidedAsync(studioId).ConfigureAwait(false);
            if (dropTelemetry)
                telemetryKind = null;

            var agreementClientOpId = Guid.NewGuid();
            var request = new AgreementsApiClient.AgreementDecisionsRequestDto
            {
                Decisions = { new AgreementsApiClient.AgreementDecisionDto
                {
                    ClientOpId    = agreementClientOpId,
                    StudioId      = studioId,
                    AgreementCode = agreementCode,
                    TextSha256    = textSha256,
                    Title         = title,
                    Kind          = LegalWire.RowKindAgreementAccepted,
                    Source        = LegalWire.RowSourceClient,
                    DecidedAtUtc  = DateTime.UtcNow,
                } },
            };

            // Generated even when no telemetry decision is added; in that case it is never looked
            // up.
            var telemetryClientOpId = Guid.NewGuid();
            if (telemetryKind is not null)
                request.Decisions.Add(new AgreementsApiClient.AgreementDecisionDto
                {
                    ClientOpId   = telemetryClientOpId,
                    StudioId     = studioId,
                    Kind         = telemetryKind,
                    Source       = LegalWire.RowSourceClient,
                    DecidedAtUtc = DateTime.UtcNow,
                });

            var response = await _apiClient.PostDecisionsAsync(request).ConfigureAwait(false);
            if (!response.IsSuccess || response.Data == null)
            {
                _logger.Debug("Product agreement acceptance post failed: " + (response.ErrorCode ?? response.StatusCode.ToString()) + ".");
                return null;
            }

            // Results are matched by client op id, so their order in the response does not matter.
            var agreementResult = response.Data.Results.FirstOrDefault(r => r.ClientOpId == agreementClientOpId);
            var telemetryResult = telemetryKind == null ? null
                : response.Data.Results.FirstOrDefault(r => r.ClientOpId == telemetryClientOpId);

            // A missing agreement result counts as not recorded, with a null refusal code.
            if (agreementResult is null || agreementResult.Status == LegalWire.DecisionStatusRejected)
                return new ProductAgreementAcceptanceOutcome(false, agreementResult?.Code, telemetryResult?.Status, false);

            // Only a recorded acceptance triggers the forced cycle; its CacheRefreshed tells the
            // caller whether the local overview already includes the acceptance.
            var (_, cacheRefreshed) = await _runCycleAsync(true).ConfigureAwait(false);
            return new ProductAgreementAcceptanceOutcome(true, null, telemetryResult?.Status, cacheRefreshed);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns true only when no local panel decision still waits for acknowledgement and a live
    /// overview shows this studio as undecided or absent; a failed fetch returns false.
    /// </summary>
    private async Task<bool> IsTelemetryUndecidedAsync(Guid studioId)
    {
        var session = CloudSettingsStore.ReadSession();
        Guid? loggedInUserId = session != null && session.State == LegalWire.SessionStateLoggedIn
            ? session.UserId
            : null;
        // Pushing first lets queued panel decisions be acked and land in _outboxToDelete, so they
        // stop counting as pending below.
        if (loggedInUserId.HasValue)
            await PushDecisionsAsync(loggedInUserId.Value).ConfigureAwait(false);

        // Files held in either awaiting-binding map still count as pending, because only
        // _outboxToDelete is excluded.
        bool panelDecisionPending = LegalFiles.ReadOutbox().Any(e =>
            (e.UserId is null || e.UserId == session?.UserId)
            && (e.Kind == LegalWire.RowKindUserPanelAccepted || e.Kind == LegalWire.RowKindUserPanelNotNow)
            && !_outboxToDelete.Contains(e.FilePath));
        if (panelDecisionPending)
            return false;

        // Uses the parsed overview and does not write the per-user cache.
        var response = await _apiClient.GetOverviewAsync().ConfigureAwait(false);
        if (!response.IsSuccess || response.Data == null)
            return false;

        string? state = response.Data.Studios.FirstOrDefault(s => s.StudioId == studioId)?.Telemetry?.State;
        // A studio missing from the overview, or one without telemetry, yields null and counts as
        // undecided.
        return state == null || state == LegalWire.TelemetryStateUndecided;
    }

    /// <summary>
    /// Called only after a successful overview refresh. Each acked path is deleted, unless it
    /// carried a product key that has no binding yet; such a path moves to _awaitingBinding and
    /// stays on disk. Rejected entries never get a product key recorded, so they are always deleted
    /// here.
    /// </summary>
    private void FinalizeAckedEntries()
    {
        foreach (string path in _outboxToDelete)
        {
            if (_ackedProductKeys.TryGetValue(path, out var key)
                && CloudSettingsStore.ReadBinding(key.UserId, key.ProductKey) == null)
            {
                _awaitingBinding[path] = key;
            }
            else
            {
                LegalFiles.DeleteOutboxFile(path);
            }
        }
        // Both collections are cleared together, so each acked path is handled once per refresh.
        _outboxToDelete.Clear();
        _ackedProductKeys.Clear();
    }

    /// <summary>
    /// Gathers keys from awaiting files, refused files and binding requests, drops those already
    /// bound, and asks the server about the rest. Returns the product keys the server reported as
    /// unknown; the set is empty when nothing needed resolving, during a resolve backoff, or when
    /// the first chunk fails.
    /// </summary>
    private async Task<HashSet<string>> ResolveBindingsAsync(Guid userId, List<LegalFiles.BindingRequest> requests)
    {
        var unknownProductKeys = new HashSet<string>(StringComparer.Ordinal);

        var unbound = _awaitingBinding.Values
            .Concat(_refusedAwaitingBinding.Values.Select(r => new BindingKey(r.UserId, r.ProductKey)))
            .Concat(requests.Where(r => !string.IsNullOrEmpty(r.ProductKey)).Select(r => new BindingKey(userId, r.ProductKey)))
            .Where(k => CloudSettingsStore.ReadBinding(k.UserId, k.ProductKey) == null)
            .ToList();
        // A key shared by several users is sent once; the owners are looked up again for each
        // resolved product below.
        var productKeys = unbound.Select(k => k.ProductKey).Distinct(StringComparer.Ordinal).ToList();
        if (productKeys.Count == 0 || DateTime.UtcNow < _resolveRetryAfterUtc)
            return unknownProductKeys;

        // Example: 45 keys go out as chunks of 20, 20 and 5. A failing chunk stops the loop, so
        // later chunks wait for a cycle after the backoff.
        for (int offset = 0; offset < productKeys.Count; offset += ResolveBatchSize)
        {
            var chunk = productKeys.Skip(offset).Take(ResolveBatchSize).ToList();
            var response = await _bindingsClient.ResolveBindingsAsync(chunk).ConfigureAwait(false);
            if (!response.IsSuccess || response.Data == null)
            {
                ScheduleResolveRetry(response.RetryAfter, response.ErrorCode ?? response.StatusCode.ToString());
                break;
            }

            // Any successful chunk clears the resolve backoff.
            _resolveRetryAfterUtc = DateTime.MinValue;
            _resolveRetryCount = 0;

            foreach (var product in response.Data.Products)
            {
                // A resolved status without both ids is ignored like any other status, so those
                // keys stay unbound and are asked about again next cycle.
                if (string.Equals(product.Status, LegalWire.BindingStatusResolved, StringComparison.Ordinal)
                    && product.ProductId.HasValue && product.StudioId.HasValue)
                {
                    var owners = unbound
                        .Where(k => string.Equals(k.ProductKey, product.ProductKey, StringComparison.Ordinal))
                        .Select(k => k.UserId)
                        .Distinct();
                    foreach (Guid owner in owners)
                    {
                        // Existing bindings are never overwritten.
                        if (CloudSettingsStore.ReadBinding(owner, product.ProductKey) == null)
                            CloudSettingsStore.WriteBinding(owner, product.ProductKey, product.ProductId.Value, product.StudioId.Value);
                    }
                }
                else if (string.Equals(product.Status, LegalWire.BindingStatusUnknown, StringComparison.Ordinal))
                {
                    unknownProductKeys.Add(product.ProductKey);
                }
            }
        }

        return unknownProductKeys;
    }

    /// <summary>
    /// Runs only while logged in and after the overview refresh, so refused entries are judged
    /// against the freshest cache.
    /// </summary>
    private async Task ReconcileBindingRequestsAsync(Guid userId)
    {
        var requests = LegalFiles.ReadBindingRequests();
        var unknownProductKeys = await ResolveBindingsAsync(userId, requests).ConfigureAwait(false);

        foreach (var request in requests)
        {
            // A request file is deleted once it has nothing to resolve, its key is bound for this
            // user, or the server does not know the key; otherwise it stays for the next cycle.
            if (string.IsNullOrEmpty(request.ProductKey)
                || CloudSettingsStore.ReadBinding(userId, request.ProductKey) != null
                || unknownProductKeys.Contains(request.ProductKey))
            {
                LegalFiles.DeleteBindingRequest(request.Path);
            }
        }

        PruneRefusedEntries(unknownProductKeys);

        // Iterates over a copy because entries are removed from the dictionary inside the loop.
        foreach (var pair in _awaitingBinding.ToList())
        {
            var key = pair.Value;
            // A file that no longer exists on disk is simply forgotten.
            if (!File.Exists(pair.Key))
            {
                _awaitingBinding.Remove(pair.Key);
            }
            else if (CloudSettingsStore.ReadBinding(key.UserId, key.ProductKey) != null)
            {
                LegalFiles.DeleteOutboxFile(pair.Key);
                _awaitingBinding.Remove(pair.Key);
            }
            else if (unknownProductKeys.Contains(key.ProductKey))
            {
                // An unknown key means no binding will appear, so the acked file is deleted rather
                // than kept waiting.
                _logger.Info("Dropping acknowledged decision whose product key is unknown to the server.");
                LegalFiles.DeleteOutboxFile(pair.Key);
                _awaitingBinding.Remove(pair.Key);
            }
        }
    }

    /// <summary>
    /// Deletes a refused not-now file once it is settled. With no binding, it settles when the
    /// server reports its key unknown. With a binding, it settles when a readable cache shows the
    /// studio's telemetry as not pending, or as decided after the refused decision. Example:
    /// refused at 10:00 with a cached pending state decided at 10:05 settles; decided at 09:55
    /// keeps the file.
    /// </summary>
    private void PruneRefusedEntries(HashSet<string> unknownProductKeys)
    {
        foreach (var pair in _refusedAwaitingBinding.ToList())
        {
            var refused = pair.Value;
            if (!File.Exists(pair.Key))
            {
                _refusedAwaitingBinding.Remove(pair.Key);
                continue;
            }

            bool settled;
            var binding = CloudSettingsStore.ReadBinding(refused.UserId, refused.ProductKey);
            if (binding == null)
            {
                settled = unknownProductKeys.Contains(refused.ProductKey);
            }
            else
            {
                // A missing or unreadable cache gives known false and keeps the file; a studio
                // missing from the cache reads as undecided, which is not pending, so the file
                // settles.
                var (known, state, decidedAtUtc) = ReadCachedTelemetry(refused.UserId, binding.StudioId);
                settled = known
                    && (!string.Equals(state, LegalWire.TelemetryStatePending, StringComparison.Ordinal)
                        || decidedAtUtc.HasValue && decidedAtUtc.Value > refused.DecidedAtUtc);
            }

            if (settled)
            {
                LegalFiles.DeleteOutboxFile(pair.Key);
                _refusedAwaitingBinding.Remove(pair.Key);
            }
        }
    }

    /// <summary>
    /// Known is false when the user has no cache or the cache cannot be read or parsed; a studio
    /// absent from the cache reports undecided with no decision time.
    /// </summary>
    private static (bool Known, string? State, DateTime? DecidedAtUtc) ReadCachedTelemetry(Guid userId, Guid studioId)
    {
        try
        {
            if (!LegalFiles.CacheExists(userId))
                return (false, null, null);

            var studio = AgreementsApiClient.ParseOverview(File.ReadAllBytes(LegalFiles.ResolveFile(userId)))
                                            .Studios.FirstOrDefault(s => s.StudioId == studioId);
            return (true, studio?.Telemetry?.State ?? LegalWire.TelemetryStateUndecided, studio?.Telemetry?.DecidedAtUtc);
        }
        catch (Exception)
        {
            return (false, null, null);
        }
    }

    /// <summary>
    /// Example: a retry-after of 2.3 s gives 3000 ms, never below 1000 ms or above 300000 ms.
    /// Without one, the first failure waits 0 ms so the next cycle retries at once. The second
    /// failure waits 5 s and the third 10 s, doubling until the eighth and later failures reach the
    /// 300 s cap.
    /// </summary>
    private void ScheduleResolveRetry(TimeSpan? retryAfter, string reason)
    {
        int delayMs;
        if (retryAfter.HasValue)
            delayMs = (int)Math.Min(ResolveBackoffMaxMs, Math.Max(1, Math.Ceiling(retryAfter.Value.TotalSeconds)) * 1000);
        else if (_resolveRetryCount == 0)
            delayMs = 0;
        else
            delayMs = (int)Math.Min(ResolveBackoffMaxMs, ResolveBackoffMs * Math.Pow(2, Math.Min(_resolveRetryCount - 1, 6)));

        _resolveRetryCount++;
        _resolveRetryAfterUtc = DateTime.UtcNow.AddMilliseconds(delayMs);
        _logger.Debug($"Binding resolve failed ({reason}); next attempt in {delayMs / 1000}s.");
    }

    /// <summary>
    /// Does nothing before the export retry-after time. Otherwise it posts eligible entries of this
    /// user or anonymous ones. It keeps going until none are left, a batch gets fewer results than
    /// entries, or a call fails.
    /// </summary>
    internal async Task PushDecisionsAsync(Guid userId)
    {
        if (DateTime.UtcNow < _pushRetryAfterUtc)
            return;

        while (true)
        {
            // Skips entries already acked, waiting for a binding, or belonging to another user.
            // ApplyResults moves every matched entry into one of the excluded sets, which is what
            // lets the loop advance.
            var batch = LegalFiles.ReadOutbox()
                .Where(e => !_outboxToDelete.Contains(e.FilePath) && !IsAwaitingBinding(e.FilePath))
                .Where(e => e.UserId is null || e.UserId == userId)
                .Take(ExportBatchSize)
                .ToList();
            if (batch.Count == 0)
                return;

            var response = await _apiClient.PostDecisionsAsync(BuildRequest(batch)).ConfigureAwait(false);
            if (response.IsSuccess && response.Data != null)
            {
                _decisionsPushed = true;
                _pushRetryAfterUtc = DateTime.MinValue;
                _pushRetryCount = 0;
                // If the server returned results for fewer entries than were sent, the unmatched
                // entries would be selected again, so the loop stops and they wait for the next
                // cycle.
                if (ApplyResults(batch, response.Data.Results, userId) < batch.Count)
                    return;
                continue;
            }

            // A 400 rejects the whole batch: post the entries one by one so valid ones still land.
            if (response.StatusCode == 400
                && await PostIndividuallyAsync(batch, userId).ConfigureAwait(false) != 0)
                continue;

            // Reached on any non-400 failure, or on a 400 where no single entry could be applied;
            // the retry delay comes from the batch response, not from the individual ones.
            SchedulePushRetry(response);
            return;
        }
    }

    /// <summary>
    /// Empty product keys and hashes are sent as null; entries with a user id are sent as user
    /// decisions, others as anonymous ones.
    /// </summary>
    private static AgreementsApiClient.AgreementDecisionsRequestDto BuildRequest(List<LegalOutboxEntry> entries)
        => new()
        {
            Decisions = entries.Select(e => new AgreementsApiClient.AgreementDecisionDto
            {
                ClientOpId    = e.ClientOpId,
                ProductKey    = string.IsNullOrEmpty(e.ProductKey) ? null : e.ProductKey,
                AgreementCode = e.AgreementCode,
                TextSha256    = string.IsNullOrEmpty(e.TextSha256) ? null : e.TextSha256,
                Title         = e.Title,
                Kind          = e.Kind,
                Source        = e.UserId.HasValue ? LegalWire.RowSourceUser : LegalWire.RowSourceAnonymous,
                DecidedAtUtc  = e.DecidedAtUtc,
                SdkVersion    = e.SdkVersion,
            }).ToList(),
        };

    /// <summary>
    /// Failed single posts are ignored without any backoff and stay in the outbox; returns how many
    /// entries got a matching result.
    /// </summary>
    private async Task<int> PostIndividuallyAsync(List<LegalOutboxEntry> batch, Guid userId)
    {
        int applied = 0;
        foreach (var entry in batch)
        {
            var response = await _apiClient.PostDecisionsAsync(BuildRequest(new List<LegalOutboxEntry> { entry })).ConfigureAwait(false);
            if (response.IsSuccess && response.Data != null)
            {
                _decisionsPushed = true;
                applied += ApplyResults(new List<LegalOutboxEntry> { entry }, response.Data.Results, userId);
            }
        }
        return applied;
    }

    /// <summary>
    /// Returns how many entries had a result with the same client op id; entries without one are
    /// left untouched for a later push.
    /// </summary>
    private int ApplyResults(List<LegalOutboxEntry> batch, List<AgreementsApiClient.AgreementDecisionResultDto> results, Guid userId)
    {
        int matched = 0;
        foreach (var entry in batch)
        {
            var result = results.FirstOrDefault(r => r.ClientOpId == entry.ClientOpId);
            if (result == null)
                continue;

            matched++;
            // A refused not-now that names a product stays on disk in _refusedAwaitingBinding; an
            // anonymous entry is attributed to the pushing user.
            if (string.Equals(result.Status, LegalWire.DecisionStatusRejected, StringComparison.Ordinal)
                && string.Equals(entry.Kind, LegalWire.RowKindUserPanelNotNow, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(entry.ProductKey))
            {
                _logger.Warning("Decision refused (" + (result.Code ?? "no code") + "); kept until the product binding resolves.", null);
                _refusedAwaitingBinding[entry.FilePath] = new RefusedDecisionKey(entry.UserId.GetValueOrDefault(userId), entry.ProductKey, entry.DecidedAtUtc);
            }
            else
            {
                // Every other result, including other rejections, marks the file for deletion
                // after the next overview refresh; the Contains check keeps duplicates out of the
                // list.
                if (!_outboxToDelete.Contains(entry.FilePath))
                    _outboxToDelete.Add(entry.FilePath);
                // Only non-rejected entries with a product key are recorded, so
                // FinalizeAckedEntries can hold them until the product is bound.
                if (!string.Equals(result.Status, LegalWire.DecisionStatusRejected, StringComparison.Ordinal)
                    && !string.IsNullOrEmpty(entry.ProductKey))
                    _ackedProductKeys[entry.FilePath] = new BindingKey(userId, entry.ProductKey);
            }
        }
        return matched;
    }

    /// <summary>
    /// Example: a retry-after of 0.2 s rounds up to 1 s and waits 1000 ms. Without a retry-after,
    /// the count before incrementing picks the exponential step, so the first failure waits 5
    /// minutes.
    /// </summary>
    private void SchedulePushRetry(ApiResponse<AgreementsApiClient.AgreementDecisionsResponseDto> response)
    {
        int retryAfterSec = response.RetryAfter.HasValue
            ? Math.Max(1, (int)Math.Ceiling(response.RetryAfter.Value.TotalSeconds))
            : 0;
        int delayMs = ComputeBackoffMs(_pushRetryCount, retryAfterSec);
        _pushRetryCount++;
        _pushRetryAfterUtc = DateTime.UtcNow.AddMilliseconds(delayMs);
        _logger.Debug($"Decision export failed ({response.ErrorCode ?? response.StatusCode.ToString()}); next attempt in {delayMs / 1000}s.");
    }

    /// <summary>
    /// A positive retry-after wins, capped at 6 hours. Otherwise the delay is 300000 ms times
    /// 2^attempt with the exponent capped at 7: attempts 0 to 6 give 5, 10, 20, 40, 80, 160 and 320
    /// minutes, and attempt 7 onward hits the 360-minute cap.
    /// </summary>
    private static int ComputeBackoffMs(int attempt, int retryAfterSec)
    {
        if (retryAfterSec > 0)
            return Math.Min(retryAfterSec * 1000, ApiRetryMaxDelayMs);
        return Math.Min(ApiRetryInitialDelayMs * (int)Math.Pow(2, Math.Min(attempt, 7)), ApiRetryMaxDelayMs);
    }

    /// <summary>
    /// Returns true only when fresh raw bytes were written to the user's cache. Without force, it
    /// fetches only when the overview is stale and the retry-after window has passed.
    /// </summary>
    internal async Task<bool> RefreshOverviewAsync(Guid userId, bool force = false)
    {
        // Stale when this cycle acked decisions, when nothing has been fetched yet, or 600 seconds
        // after the last fetch.
        bool stale = _decisionsPushed
            || _overviewFetchedUtc == DateTime.MinValue
            || (DateTime.UtcNow - _overviewFetchedUtc).TotalSeconds >= OverviewRefreshSeconds;
        if (!force && (!stale || DateTime.UtcNow < _overviewRetryAfterUtc))
            return false;

        var response = await _apiClient.GetOverviewRawAsync().ConfigureAwait(false);
        if (!response.IsSuccess || response.Data == null)
        {
            int retryAfterSec = response.RetryAfter.HasValue
                ? Math.Max(1, (int)Math.Ceiling(response.RetryAfter.Value.TotalSeconds))
                : 0;
            // A failed fetch uses the same backoff formula as export, with its own counter.
            int delayMs = ComputeBackoffMs(_pullRetryCount, retryAfterSec);
            _pullRetryCount++;
            _overviewRetryAfterUtc = DateTime.UtcNow.AddMilliseconds(delayMs);
            return false;
        }

        _overviewFetchedUtc = DateTime.UtcNow;
        _overviewRetryAfterUtc = DateTime.MinValue;
        _pullRetryCount = 0;
        // The raw bytes are cached unparsed; readers parse them later and tolerate failure.
        LegalFiles.WriteCache(userId, response.Data);
        return true;
    }

    /// <summary>
    /// Deletes unsent usage files of products whose studio declined telemetry (a pending "not now"
    /// decision or a declined state in a cached overview), unless the latest decision for that
    /// studio is an acceptance.
    /// </summary>
    public void PurgeCountersOfRevokedStudios(Guid? sessionUserId)
    {
        // For anonymous decisions, the owner of the anonymous usage claim, if any, takes
        // precedence over the session user.
        Guid? noneClaimOwner = UsageFiles.NoneClaimOwner();
        var sentState = UsageFiles.ReadSentState();
        int deleted = 0;
        // The outbox is read once and reused, including entries already acked or held for a
        // binding, since their files still exist.
        var outbox = LegalFiles.ReadOutbox();

        foreach (var entry in outbox)
        {
            // Only not-now panel decisions drive the first pass.
            if (!string.Equals(entry.Kind, LegalWire.RowKindUserPanelNotNow, StringComparison.Ordinal))
                continue;

            Guid userId;
            List<string> claims;
            if (entry.UserId.HasValue)
            {
                userId = entry.UserId.Value;
                claims = new List<string> { LegalWire.UsageClaimUserPrefix + userId.ToString(LegalWire.UsageClaimGuidFormat) };
            }
            else
            {
                // An anonymous decision covers both the anonymous claim and the owner's user
                // claim; with no owner and no session user, it is skipped.
                Guid? owner = noneClaimOwner ?? sessionUserId;
                if (!owner.HasValue)
                    continue;
                userId = owner.Value;
                claims = new List<string> { LegalWire.UsageClaimAnonymous, LegalWire.UsageClaimUserPrefix + userId.ToString(LegalWire.UsageClaimGuidFormat) };
            }

            // Covers every product bound to the same studio as the entry's product, plus that
            // product itself.
            foreach (string productKey in ProductKeysOfStudio(userId, entry.ProductKey))
            {
                if (!LatestDecisionIsAccepted(outbox, userId, productKey))
                    deleted += UsageFiles.DeleteUnsentProductFiles(claims, productKey, sentState);
            }
        }

        // The second pass works from cached overviews, so it also catches declines that have no
        // local outbox entry.
        foreach (Guid cachedUserId in LegalFiles.ListCachedUsers())
        {
            var declinedStudios = DeclinedStudios(cachedUserId);
            if (declinedStudios.Count == 0)
                continue;

            var claims = new List<string> { LegalWire.UsageClaimUserPrefix + cachedUserId.ToString(LegalWire.UsageClaimGuidFormat) };
            // The anonymous claim is added only for the user who owns it.
            if (noneClaimOwner == cachedUserId)
                claims.Add(LegalWire.UsageClaimAnonymous);

            foreach (var binding in CloudSettingsStore.ReadAllBindings(cachedUserId))
            {
                if (!string.IsNullOrEmpty(binding.ProductKey)
                    && declinedStudios.Contains(binding.StudioId)
                    && !LatestDecisionIsAccepted(outbox, cachedUserId, binding.ProductKey))
                    deleted += UsageFiles.DeleteUnsentProductFiles(claims, binding.ProductKey, sentState);
            }
        }

        if (deleted > 0)
            _logger.Info($"Deleted unsent usage files of studios without telemetry consent: {deleted}");
    }

    /// <summary>
    /// Looks at panel decisions (accept or not-now) of this user, or anonymous ones, for the same
    /// studio: the same product key, or another key bound to the same studio. Returns true only
    /// when the newest by decision time is an acceptance; on a tie, the entry seen first wins.
    /// Example: not-now for product A at 10:00 and accept for product B at 11:00, both bound to
    /// studio S, returns true.
    /// </summary>
    private static bool LatestDecisionIsAccepted(List<LegalOutboxEntry> outbox, Guid userId, string productKey)
    {
        Guid? studioId = CloudSettingsStore.ReadBinding(userId, productKey)?.StudioId;
        LegalOutboxEntry? latest = null;
        foreach (var entry in outbox)
        {
            if (!string.Equals(entry.Kind, LegalWire.RowKindUserPanelAccepted, StringComparison.Ordinal)
                && !string.Equals(entry.Kind, LegalWire.RowKindUserPanelNotNow, StringComparison.Ordinal))
                continue;
            if (entry.UserId.HasValue && entry.UserId.Value != userId)
                continue;

            bool sameStudio = string.Equals(entry.ProductKey, productKey, StringComparison.Ordinal)
                || (studioId.HasValue
                    && !string.IsNullOrEmpty(entry.ProductKey)
                    && CloudSettingsStore.ReadBinding(userId, entry.ProductKey)?.StudioId == studioId);
            if (sameStudio && (latest == null || entry.DecidedAtUtc > latest.DecidedAtUtc))
                latest = entry;
        }
        return latest != null && string.Equals(latest.Kind, LegalWire.RowKindUserPanelAccepted, StringComparison.Ordinal);
    }

    /// <summary>
    /// With no key the list is empty; with a key not bound for this user, the list holds only that
    /// key.
    /// </summary>
    private static List<string> ProductKeysOfStudio(Guid userId, string? revokedProductKey)
    {
        Guid? studioId = !string.IsNullOrEmpty(revokedProductKey)
            ? CloudSettingsStore.ReadBinding(userId, revokedProductKey)?.StudioId
            : null;

        var productKeys = CloudSettingsStore.ReadAllBindings(userId)
            .Where(b => studioId.HasValue && b.StudioId == studioId.Value)
            .Select(b => b.ProductKey)
            .Where(k => !string.IsNullOrEmpty(k))
            .Select(k => k!)
            .ToList();
        if (!string.IsNullOrEmpty(revokedProductKey) && !productKeys.Contains(revokedProductKey))
            productKeys.Add(revokedProductKey);
        return productKeys;
    }

    /// <summary>
    /// Collects the studio ids whose cached telemetry state is declined; a missing or unreadable
    /// cache gives an empty set.
    /// </summary>
    private static HashSet<Guid> DeclinedStudios(Guid userId)
    {
        var studios = new HashSet<Guid>();
        try
        {
            if (LegalFiles.CacheExists(userId))
            {
                foreach (var studio in AgreementsApiClient.ParseOverview(File.ReadAllBytes(LegalFiles.ResolveFile(userId))).Studios)
                {
                    if (studio.Telemetry != null
                        && string.Equals(studio.Telemetry.State, LegalWire.TelemetryStateDeclined, StringComparison.Ordinal))
                        studios.Add(studio.StudioId);
                }
            }
        }
        catch (Exception)
        {
            // An unreadable cache means nothing to purge.
        }
        return studios;
    }

    /// <summary>
    /// Dictionary value naming the user and product whose binding an outbox file waits for.
    /// </summary>
    private readonly struct BindingKey
    {
        internal BindingKey(Guid userId, string productKey)
        {
            UserId = userId;
            ProductKey = productKey;
        }

        internal Guid UserId { get; }
        internal string ProductKey { get; }
    }

    /// <summary>
    /// Also keeps the refused decision's time, which PruneRefusedEntries compares with the server's
    /// telemetry decision time.
    /// </summary>
    private readonly struct RefusedDecisionKey
    {
        internal RefusedDecisionKey(Guid userId, string productKey, DateTime decidedAtUtc)
        {
            UserId = userId;
            ProductKey = productKey;
            DecidedAtUtc = decidedAtUtc;
        }

        internal Guid UserId { get; }
        internal string ProductKey { get; }
        internal DateTime DecidedAtUtc { get; }
    }

    /// <summary>
    /// CacheRefreshed defaults to true. Studio is null when the cache was not refreshed, the
    /// decision was rejected, or the studio could not be read from the cache.
    /// </summary>
    public sealed record UserPanelDecisionOutcome(
        AgreementsApiClient.AgreementDecisionResultDto? Result,
        AgreementsApiClient.AgreementStudioDto? Studio,
        bool CacheRefreshed = true);

    /// <summary>
    /// Recorded is false when the agreement result was missing or rejected; TelemetryStatus is null
    /// when no telemetry decision was sent or no result came back for it.
    /// </summary>
    public sealed record ProductAgreementAcceptanceOutcome(
        bool Recorded,
        string? RefusalCode,
        string? TelemetryStatus,
        bool CacheRefreshed);
}
