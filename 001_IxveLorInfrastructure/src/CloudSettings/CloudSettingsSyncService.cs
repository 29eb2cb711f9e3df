/*
 * Keeps a per-user local cache of cloud settings in step with the server. It runs at most one sync
 * cycle at a time, started by a timer, by network and permission events, or by explicit nudges.
 * Each cycle mirrors the current sign-in into the store's session, refreshes product bindings and
 * the org list, pulls changed spaces when the interval and backoff allow, then pushes queued
 * outbox files grouped by space. Pushes send the newest file per key in count- and size-limited
 * batches and fold each per-op result back into the space index, the conflict copy or a per-op
 * backoff. Persistent state goes through CloudSettingsStore; in-memory fields hold only timing,
 * backoff, error and session-seed state.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.SharedSettings;
using IxveLor.Infrastructure.Updates;

namespace IxveLor.Infrastructure.CloudSettings;

/// <summary>
/// The cloud-settings sync engine: one background service per (per-user) app root. Every write
/// lands in a local outbox first and is pushed by batched sync cycles, one space at a time. Every
/// space is pulled incrementally since its last known version. Consumers read the local index/blob
/// cache; this service keeps that cache current.
/// </summary>
public sealed class CloudSettingsSyncService : IDisposable
{
    // --- cadence ---
    private const int CycleIntervalMs = 5_000;
    /// <summary>
    /// Pushes wait until the newest outbox write is at least this old, so a burst of edits goes out
    /// as one batch once the edits stop.
    /// </summary>
    private const int BatchDebounceMs = 5_000;
    /// <summary>
    /// Caps that wait: once the oldest queued write is 30 s old, the outbox is pushed even if
    /// writes keep arriving.
    /// </summary>
    private const int MaxBatchAgeMs = 30_000;
    /// <summary>
    /// A cycle pulls only when the last completed pull is at least this many seconds old and no
    /// pull backoff is active.
    /// </summary>
    private const int PullIntervalSeconds = 60;
    /// <summary>
    /// Bindings older than this are all re-resolved; a permission change forces the same by
    /// resetting lastResolveUtc.
    /// </summary>
    private const int BindingsResolveIntervalSeconds = 300;

    // --- request limits ---
    private const int MaxRequestItems = 50;
    /// <summary>
    /// Byte cap on the blobs of one push request. The batch loop starts a new request before an op
    /// would pass it, but an op whose blob alone is larger still goes out in a request of its own.
    /// MaxRequestItems caps the op count the same way and also caps the spaces in one pull request.
    /// </summary>
    private const long MaxBatchBytes = 6_225_920;

    // --- per-op backoff ---
    private const int PerOpBackoffBaseMs = 5_000;
    /// <summary>
    /// Per-op retry delay without a server Retry-After is base × 2^failures, with the exponent
    /// capped at 6. It is clipped to this value and then scaled by jitter in ApplyBackoff.
    /// </summary>
    private const int PerOpBackoffMaxMs = 300_000;

    // --- outbox scope values ---
    private const int OutboxScopeProduct = 1;
    /// <summary>
    /// These match Entry.Scope of outbox files. TryResolveSpace maps each to a server scope kind
    /// and space directory, and PruneLostOrg uses the organization value to drop org writes.
    /// </summary>
    private const int OutboxScopeStudio = 2;
    private const int OutboxScopeOrganization = 3;

    private readonly CloudSettingsApiClient apiClient;
    private readonly ILogger logger;
    private readonly Timer cycleTimer;
    /// <summary>
    /// 1 while a cycle runs, 0 otherwise; set and cleared only through Interlocked.Exchange, so at
    /// most one cycle runs at a time.
    /// </summary>
    private long cycleRunning;
    /// <summary>
    /// Consecutive pull failures that drive the exponential pull backoff; a completed pull resets
    /// it to 0.
    /// </summary>
    private int pullFailureCount;
    /// <summary>
    /// Last push or pull error code, reported in snapshots; a successful batch or a completed pull
    /// clears it.
    /// </summary>
    private string? lastError;

    /// <summary>
    /// Set to null after bindings resolve or an org is pruned, so the next heartbeat rewrites the
    /// session even when user and account are unchanged.
    /// </summary>
    private string? lastSessionSeed;  // the identity the session heartbeat last wrote

    /// <summary>
    /// Holds the named single-instance mutex while this process runs the service; stays null when
    /// another process owns it.
    /// </summary>
    private IDisposable? instanceGuard;
    private bool started;
    private bool disposed;

    /// <summary>
    /// MinValue makes the first cycle pull at once, because the elapsed time is far above the
    /// interval.
    /// </summary>
    private DateTime lastPullUtc = DateTime.MinValue;
    private DateTime pullBackoffUntil = DateTime.MinValue;
    private DateTime lastResolveUtc = DateTime.MinValue;
    /// <summary>
    /// Per-op retry deadlines, keyed by BackoffKey (space, document key and op). Entries are
    /// removed when the op succeeds or is resolved by the server.
    /// </summary>
    private readonly Dictionary<string, DateTime> opBackoffUntil = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> opFailureCounts = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised (on a background thread) after every completed signed-in sync cycle. Subscribers must
    /// keep handlers thread-safe.
    /// </summary>
    public event EventHandler<CloudSettingsSyncSnapshot>? SyncStateChanged;

    /// <summary>
    /// The timer is created disarmed, with Infinite due time and period. Only Start arms it, so
    /// constructing the service does no network or store work.
    /// </summary>
    public CloudSettingsSyncService(CloudSettingsApiClient apiClient, ILogger? logger = null)
    {
        this.apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        this.logger = logger ?? LoggerFactory.Default.CreateLogger(nameof(CloudSettingsSyncService));
        cycleTimer = new Timer(OnCycleTimer, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Start the background engine — once per app instance; single-instance guarded.</summary>
    public void Start()
    {
        if (disposed)
        {
            return;
        }

        // A second Start in the same process only re-arms the timer, so the event handlers are
        // hooked once.
        if (started)
        {
            cycleTimer.Change(CycleIntervalMs, CycleIntervalMs);
            return;
        }

        // The mutex name comes from the local root path: the first 8 bytes of its SHA-256 become
        // 16 lowercase hex characters after the prefix. Each app root therefore gets its own
        // guard.
        var rootHash = SHA256.HashData(Encoding.UTF8.GetBytes(SharedPaths.LocalRoot));
        var mutexName = SharedPaths.AppMutexPrefix + BitConverter
            .ToString(rootHash, 0, 8).Replace("-", string.Empty).ToLowerInvariant();
        // The service starts when this process can take the named mutex now; a mutex its previous
        // owner abandoned counts as taken. Otherwise Start returns without hooking events or
        // arming the timer.
        instanceGuard = UpdateOfferCoordinator.TryAcquireNamedMutex(mutexName);
        started = instanceGuard is not null;

        if (!started)
        {
            // Another process on this (per-user) app root owns the service — do not start a second
            // writer/pull loop.
            logger.Info("Cloud settings sync already active in another IxveLor.App instance.");
            return;
        }

        // Network-availability and permission changes both trigger a cycle; the permission handler
        // also forces a full binding re-resolve.
        NetworkChange.NetworkAvailabilityChanged += OnNudge;
        CurrentUserContext.Current.PermissionsChanged += OnNudge;

        cycleTimer.Change(CycleIntervalMs, CycleIntervalMs);
        logger.Info("CloudSettingsSyncService started.");
        // Runs the first cycle now rather than waiting one timer period.
        Nudge();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set first so a later Start returns without re-arming the disposed timer.
        disposed = true;

        cycleTimer.Dispose();
        NetworkChange.NetworkAvailabilityChanged -= OnNudge;
        CurrentUserContext.Current.PermissionsChanged -= OnNudge;

        // Releases the mutex this process holds, if it took one, and closes its handle.
        instanceGuard?.Dispose();
    }

    /// <summary>
    /// A "push me soon" from a same-process write (after its outbox file lands).
    /// </summary>
    public void NudgeOutboxChanged() => Nudge();

    /// <summary>Fire-and-forget binding resolve for a product key without a cached binding.</summary>
    public void NudgeResolveBinding(string? productKey)
    {
        // Runs on the thread pool outside the cycleRunning flag, and errors are logged and
        // swallowed. A null key resolves only outbox keys without a binding, plus every bound key
        // when the resolve is stale.
        _ = Task.Run(async () =>
        {
            try
            {
                await ResolveBindingsAsync(productKey is null ? null : [productKey]).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Debug($"Bindings resolve nudge failed: {ex.Message}");
            }
        });
    }

    /// <summary>The current diagnostics, taken on request (cheap index/outbox reads).</summary>
    public CloudSettingsSyncSnapshot TakeSnapshot()
    {
        // With no session or a signed-out one, counts are reported as zero, but the last pull time
        // and error are still returned.
        var session = CloudSettingsStore.ReadSession();
        if (session is null || session.State != CloudSettingsStore.SessionStateSignedIn)
        {
            return new CloudSettingsSyncSnapshot(0, 0, lastPullUtc, lastError);
        }

        var outboxCount = CloudSettingsStore.ReadOutbox(session.UserId).Count;
        // Counts conflicts in the product and studio spaces of each binding; org spaces are not
        // included.
        var conflicts = CountConflicts(session.UserId);
        return new CloudSettingsSyncSnapshot(outboxCount, conflicts, lastPullUtc, lastError);
    }

    // --- cycle scheduling ---

    private void OnCycleTimer(object? state)
    {
        // Each tick goes through Nudge, so a tick that arrives during a running cycle is dropped
        // rather than queued.
        Nudge();
    }

    private void OnNudge(object? sender, NetworkAvailabilityEventArgs args)
    {
        Nudge();
    }

    private void OnNudge(object? sender, EventArgs args)
    {
        // A permission change forces the next cycle to re-resolve every binding.
        lastResolveUtc = DateTime.MinValue;
        Nudge();
    }

    private void Nudge()
    {
        // Only the caller that flips the flag from 0 to 1 starts a cycle. Nudges arriving while
        // one runs are dropped, and RunCycleGuardedAsync clears the flag when the cycle ends.
        if (Interlocked.Exchange(ref cycleRunning, 1) == 1)
        {
            return;
        }

        // Runs on the thread pool so event and timer callbacks return at once.
        _ = Task.Run(RunCycleGuardedAsync);
    }

    /// <summary>
    /// One cycle: heartbeat the session, resolve bindings, pull when the pull cadence and backoff
    /// allow, then drain the outbox and report the new state.
    /// </summary>
    private async Task RunCycleAsync()
    {
        // The heartbeat runs first so that a sign-in or sign-out reaches the session before the
        // signed-in check reads it.
        HeartbeatSession();
        if (!TryGetSignedInUser(out var userId))
        {
            return;
        }

        // Every cycle checks for unbound keys. With null extra keys, only outbox keys are
        // resolved, plus all bound keys when the resolve is stale.
        await ResolveBindingsAsync(null).ConfigureAwait(false);

        // Example: a last pull 45 s ago is skipped; a pull 61 s ago with a backoff ending two
        // minutes from now is still skipped.
        if ((DateTime.UtcNow - lastPullUtc).TotalSeconds >= PullIntervalSeconds &&
            DateTime.UtcNow >= pullBackoffUntil)
        {
            await PullAsync(userId).ConfigureAwait(false);
        }

        // Push runs on every signed-in cycle; PushAsync itself returns early when the outbox is
        // empty or still settling.
        await PushAsync(userId).ConfigureAwait(false);
        // Raised only when signed in; a cycle that returns at the sign-in check raises nothing.
        RaiseSyncStateChanged(userId);
    }

    /// <summary>Run one full sync cycle now.</summary>
    public async Task RunOnceAsync()
    {
        // Polls every 100 ms until it takes the running flag, so it never overlaps a timer or
        // nudge cycle. Unlike the guarded path, exceptions from the cycle reach the caller.
        while (Interlocked.Exchange(ref cycleRunning, 1) == 1)
        {
            await Task.Delay(100).ConfigureAwait(false);
        }

        try
        {
            await RunCycleAsync().ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Exchange(ref cycleRunning, 0);
        }
    }

    // --- auth heartbeat + identity ---

    private void HeartbeatSession()
    {
        var current = CurrentUserContext.Current;
        // When signed out locally, the session is rewritten as signed out only on the transition
        // and keeps the user id, so repeated signed-out cycles write nothing.
        if (!current.IsAuthenticated || current.UserId is null)
        {
            // Mirror a local sign-out only when the store says we were signed in.
            var existing = CloudSettingsStore.ReadSession();
            if (existing is not null && existing.State == CloudSettingsStore.SessionStateSignedIn)
            {
                CloudSettingsStore.WriteSession(existing.UserId, null, null, signedIn: false);
                lastSessionSeed = null;
            }

            return;
        }

        // The entitled org is the cached org matching the token's account, else the only org when
        // exactly one is cached, else null. Example: orgs [A, B] with account C give null; orgs
        // [A] with account C give A.
        var orgs = CloudSettingsStore.ReadOrgs(current.UserId.Value);
        Guid? entitled = null;
        if (orgs is { Count: > 0 })
        {
            var forToken = orgs.FirstOrDefault(o => o.AccountId == current.AccountId);
            entitled = forToken is not null ? forToken.AccountId : orgs.Count == 1 ? orgs[0].AccountId : null;
        }

        // The seed captures user, account and entitled org. A full session write happens only when
        // the seed changes; otherwise just the heartbeat timestamp is touched.
        var seed = $"{current.UserId}|{current.AccountId}|{entitled}";
        if (seed != lastSessionSeed)
        {
            CloudSettingsStore.WriteSession(current.UserId.Value, current.AccountId, entitled, signedIn: true);
            lastSessionSeed = seed;
        }
        else
        {
            // Identity unchanged — still touch the session heartbeat.
            CloudSettingsStore.TouchHeartbeat();
        }
    }

    /// <summary>
    /// Reads the stored session rather than CurrentUserContext, so callers act on the identity
    /// HeartbeatSession last wrote.
    /// </summary>
    private static bool TryGetSignedInUser(out Guid userId)
    {
        userId = default;
        var session = CloudSettingsStore.ReadSession();
        if (session is null || session.State != CloudSettingsStore.SessionStateSignedIn)
        {
            return false;
        }

        userId = session.UserId;
        return true;
    }

    /// <summary>Refresh the bindings map + org list for keys without a cached binding (and all keys when stale).</summary>
    private async Task ResolveBindingsAsync(IReadOnlyList<string>? extraKeys)
    {
        if (!TryGetSignedInUser(out var userId))
        {
            return;
        }

        // Stale when the last successful resolve is at least 300 s old; MinValue, set at start or
        // by a permission change, is always stale.
        var stale = (DateTime.UtcNow - lastResolveUtc).TotalSeconds >= BindingsResolveIntervalSeconds;

        var keys = new List<string>();
        if (extraKeys is not null)
        {
            keys.AddRange(extraKeys);
        }

        // Every product key queued in the outbox is a candidate, because TryResolveSpace cannot
        // push a file whose key has no cached binding.
        foreach (var file in CloudSettingsStore.ReadOutbox(userId))
        {
            if (!string.IsNullOrEmpty(file.Entry.ProductKey))
            {
                keys.Add(file.Entry.ProductKey);
            }
        }

        // Keys that already have a binding are dropped here; when the resolve is stale, they are
        // added back below.
        var missing = keys.Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.Ordinal)
            .Where(k => CloudSettingsStore.ReadBinding(userId, k) is null)
            .ToList();

        if (stale)
        {
            missing.AddRange(CloudSettingsStore.ReadAllBindings(userId).Where(b => !string.IsNullOrEmpty(b.ProductKey)).Select(b => b.ProductKey!));
        }

        // Blank keys and duplicates are removed, and at most 20 keys go in one request; keys past
        // the first 20 are not sent in this call.
        missing = missing.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal).Take(20).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        var response = await apiClient.ResolveBindingsAsync(missing).ConfigureAwait(false);
        // On failure lastResolveUtc is left unchanged, so a stale resolve is tried again on the
        // next cycle.
        if (!response.IsSuccess || response.Data is null)
        {
            return;
        }

        lastResolveUtc = DateTime.UtcNow;
        foreach (var entry in response.Data.Products)
        {
            // Only products reported as bound with both ids are cached; other statuses leave any
            // existing binding in place.
            if (entry.Status == CloudSettingsBindingStatus.Bound && entry.ProductId is { } productId &&
                entry.StudioId is { } studioId)
            {
                CloudSettingsStore.WriteBinding(userId, entry.ProductKey, productId, studioId);
            }
        }

        // On each successful resolve, the org list is replaced wholesale with the server's list.
        CloudSettingsStore.WriteOrgs(
            userId,
            response.Data.Organizations.Select(o => new CloudSettingsStore.OrgWire
            {
                AccountId = o.AccountId,
                Name = o.AccountName,
                Access = o.Access
            }).ToList());

        // Clearing the seed makes the next heartbeat rewrite the session, since the entitled org
        // is derived from this list.
        lastSessionSeed = null;
    }

    // --- push ---

    /// <summary>
    /// Drain the outbox once the newest write has settled (or the oldest has waited long enough):
    /// local-copy markers are preserved first, then puts and deletes are pushed per space.
    /// </summary>
    private async Task PushAsync(Guid userId)
    {
        // The outbox is read once here; files written after this read are not part of this push.
        var outbox = CloudSettingsStore.ReadOutbox(userId);
        if (outbox.Count == 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // The last and first outbox entries are taken as newest and oldest, and an entry without
        // CreatedAtUtc counts as written now. Example: writes at 0 s and 27 s, checked at 30 s.
        // The newest is 3 s old, so not settled, but the oldest is 30 s old, so aged, and the push
        // proceeds.
        var newestWrite = outbox[^1].Entry.CreatedAtUtc ?? now;
        var oldestWrite = outbox[0].Entry.CreatedAtUtc ?? now;
        var settled = (now - newestWrite).TotalMilliseconds >= BatchDebounceMs;
        var aged = (now - oldestWrite).TotalMilliseconds >= MaxBatchAgeMs;
        if (!settled && !aged)
        {
            return;
        }

        // Preserve-local entries are handled before any put or delete and are never sent to the
        // server; they only touch the local conflict copy and the index.
        var preserveFiles = outbox.Where(f => f.Entry.Op == CloudSettingsStore.OutboxOpPreserveLocal).ToList();
        foreach (var file in preserveFiles)
        {
            PreserveLocalCopy(userId, file);
        }

        if (preserveFiles.Count > 0)
        {
            // Bumped once for all preserved copies, not once per file.
            CloudSettingsStore.BumpChangesSeq(userId);
        }

        // Files are grouped by SpaceTarget value (scope, account, product key). Ops other than
        // put, delete or preserve-local are left in the outbox.
        var groups = outbox
            .Where(f => f.Entry.Op == CloudSettingsStore.OutboxOpPut || f.Entry.Op == CloudSettingsStore.OutboxOpDelete)
            .GroupBy(f => new SpaceTarget(f.Entry.Scope, f.Entry.AccountId, f.Entry.ProductKey))
            .ToList();

        foreach (var group in groups)
        {
            // Spaces are pushed one after another, and each PushSpaceAsync ends with its own pull.
            await PushSpaceAsync(userId, group.Key, group.ToList()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Push one space's outbox files: per key only the newest file is sent (its older siblings are
    /// removed with it once the server accepts it), split into batches by op count and payload size,
    /// then pull so the cache reflects the result.
    /// </summary>
    private async Task PushSpaceAsync(Guid userId, SpaceTarget target, List<CloudSettingsStore.OutboxFile> files)
    {
        if (files.Count == 0)
        {
            return;
        }

        // A space whose binding or org membership is missing is skipped, and its files stay in the
        // outbox for a later cycle.
        if (!TryResolveSpace(userId, target, target.ProductKey, out var scope, out var scopeId, out var accountId, out var spaceDir))
        {
            return;
        }

        // A device id that is not 32 hex characters parses to null, which then becomes the
        // DeviceId of every op.
        var deviceId = ParseDeviceId(CloudSettingsStore.GetOrCreateDeviceId());
        var deviceName = Environment.MachineName;
        // ops and carried are appended together, so ops[i] always belongs to carried[i]. blobs
        // holds put payloads, and each put's Part indexes into it. members maps each key's newest
        // file to all of that key's files so they are removed together.
        var ops = new List<CloudSettingsApiClient.CloudSettingsBatchOpDto>();
        var blobs = new List<byte[]>();
        var carried = new List<CloudSettingsStore.OutboxFile>();
        var members = new Dictionary<CloudSettingsStore.OutboxFile, List<CloudSettingsStore.OutboxFile>>();

        foreach (var group in files.GroupBy(f => f.Entry.Key, StringComparer.Ordinal))
        {
            var groupFiles = group.ToList();
            // Ordering uses OutboxOrder, and only this newest file's op is sent. members is filled
            // before the backoff check, so a backed-off key still maps to its full group.
            var newest = groupFiles.OrderByDescending(f => f, CloudSettingsStore.OutboxFile.OutboxOrder).First();
            members[newest] = groupFiles;

            var entry = newest.Entry;
            var backoffKey = BackoffKey(target, entry.Key, entry.Op);
            // A key whose op is still backed off adds nothing to ops or carried this cycle, which
            // keeps the two lists aligned.
            if (opBackoffUntil.TryGetValue(backoffKey, out var until) && DateTime.UtcNow < until)
            {
                continue;
            }

            if (entry.Op == CloudSettingsStore.OutboxOpDelete)
            {
                // Without a stored ClientOpId, the id is hashed from the backoff key, the delete
                // marker and the base version, so resending the same delete yields the same id.
                ops.Add(new CloudSettingsApiClient.CloudSettingsBatchOpDto
                {
                    Op = CloudSettingsStore.OutboxOpDelete,
                    Key = entry.Key,
                    BaseVersion = entry.BaseVersion,
                    ClientOpId = entry.ClientOpId ?? DeterministicGuid(
                        backoffKey + "|delete|" + (entry.BaseVersion?.ToString(CultureInfo.InvariantCulture) ?? string.Empty)),
                    DeviceId = deviceId,
                    DeviceName = deviceName
                });
            }
            else
            {
                // A missing or hash-mismatched payload deletes only the newest file. The key's
                // older files remain, and the next of them becomes the newest on a later cycle.
                var content = CloudSettingsStore.ReadOutboxContent(userId, newest.Path);
                if (content is null)
                {
                    logger.Warning("Outbox content missing, dropping " + newest.FileName, null);
                    CloudSettingsStore.DeleteOutboxFile(newest.Path);
                    continue;
                }

                // Checked only when the entry records a hash: the payload's lowercase hex SHA-256
                // must equal it under ordinal comparison.
                if (!string.IsNullOrEmpty(entry.Sha256) &&
                    !string.Equals(Sha256Hex(content), entry.Sha256, StringComparison.Ordinal))
                {
                    logger.Warning("Outbox content hash mismatch, dropping " + newest.FileName, null);
                    CloudSettingsStore.DeleteOutboxFile(newest.Path);
                    continue;
                }

                // Part is this payload's index in the full blobs list; the batch loop rewrites it
                // for each request. Without a stored ClientOpId, the id comes from the backoff
                // key, hash and length.
                ops.Add(new CloudSettingsApiClient.CloudSettingsBatchOpDto
                {
                    Op = CloudSettingsStore.OutboxOpPut,
                    Key = entry.Key,
                    BaseVersion = entry.BaseVersion,
                    Sha256 = entry.Sha256,
                    SizeBytes = content.Length,
                    Part = blobs.Count,
                    ClientOpId = entry.ClientOpId ?? DeterministicGuid(
                        backoffKey + "|" + entry.Sha256 + "|" + content.Length.ToString(CultureInfo.InvariantCulture)),
                    DeviceId = deviceId,
                    DeviceName = deviceName
                });
                blobs.Add(content);
            }

            carried.Add(newest);
        }

        // When nothing is sendable because every key is backed off or dropped, no request is made
        // and this space is not pulled.
        if (ops.Count == 0)
        {
            return;
        }

        var batchOps = new List<CloudSettingsApiClient.CloudSettingsBatchOpDto>();
        var batchBlobs = new List<byte[]>();
        var batchFiles = new List<CloudSettingsStore.OutboxFile>();
        var batchMembers = new Dictionary<CloudSettingsStore.OutboxFile, List<CloudSettingsStore.OutboxFile>>();
        long batchBytes = 0;

        for (var index = 0; index < ops.Count; index++)
        {
            var part = ops[index].Part;
            // size is the payload length for a put and 0 for a delete.
            var size = part.HasValue && blobs.Count > part.Value ? blobs[part.Value].Length : 0;

            // A new request starts before adding an op that would make the batch exceed
            // MaxRequestItems or push its byte total past MaxBatchBytes. Example: 120 deletes go
            // out as 50, 50 and 20.
            if (batchOps.Count > 0 && (batchOps.Count >= MaxRequestItems || batchBytes + size > MaxBatchBytes))
            {
                await SendSpaceBatchAsync(userId, spaceDir, target, scope, scopeId, accountId, batchOps, batchBlobs, batchFiles, batchMembers).ConfigureAwait(false);
                batchOps = new List<CloudSettingsApiClient.CloudSettingsBatchOpDto>();
                batchBlobs = new List<byte[]>();
                batchFiles = new List<CloudSettingsStore.OutboxFile>();
                batchMembers = new Dictionary<CloudSettingsStore.OutboxFile, List<CloudSettingsStore.OutboxFile>>();
                batchBytes = 0;
            }

            // partIndex is where this op's blob lands in the current request's blob list. WithPart
            // writes it into the op, and ops without a payload get null.
            var partIndex = batchBlobs.Count;
            if (part.HasValue && blobs.Count > part.Value)
            {
                batchBlobs.Add(blobs[part.Value]);
            }

            batchOps.Add(WithPart(ops[index], size > 0 ? partIndex : null));
            batchFiles.Add(carried[index]);
            // Each request carries the member lists of its own files, so a success deletes exactly
            // the superseded files that were sent with it.
            if (members.TryGetValue(carried[index], out var groupMembers))
            {
                batchMembers[carried[index]] = groupMembers;
            }

            batchBytes += size;
        }

        if (batchOps.Count > 0)
        {
            await SendSpaceBatchAsync(userId, spaceDir, target, scope, scopeId, accountId, batchOps, batchBlobs, batchFiles, batchMembers).ConfigureAwait(false);
        }

        // Pulls after the pushes so the cache picks up server versions, including deletes, which
        // ApplyPushResults does not write into the index.
        await PullAsync(userId).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a new op equal to the given one except for Part; the original in ops is left
    /// unchanged.
    /// </summary>
    private static CloudSettingsApiClient.CloudSettingsBatchOpDto WithPart(CloudSettingsApiClient.CloudSettingsBatchOpDto op, int? part)
    {
        return new CloudSettingsApiClient.CloudSettingsBatchOpDto
        {
            Op = op.Op,
            Key = op.Key,
            BaseVersion = op.BaseVersion,
            Sha256 = op.Sha256,
            SizeBytes = op.SizeBytes,
            Part = part,
            ClientOpId = op.ClientOpId,
            DeviceId = op.DeviceId,
            DeviceName = op.DeviceName
        };
    }

    private async Task SendSpaceBatchAsync(
        Guid userId,
        string spaceDir,
        SpaceTarget target,
        CloudSettingsScopeKind scope,
        Guid scopeId,
        Guid? accountId,
        List<CloudSettingsApiClient.CloudSettingsBatchOpDto> sent,
        List<byte[]> blobs,
        List<CloudSettingsStore.OutboxFile> carried,
        Dictionary<CloudSettingsStore.OutboxFile, List<CloudSettingsStore.OutboxFile>> members)
    {
        // blobs are sent alongside the ops, and each put names its blob by index in this list.
        var response = await apiClient.SendBatchAsync(scope, scopeId, accountId, sent, blobs).ConfigureAwait(false);
        if (!response.IsSuccess || response.Data is null)
        {
            // A failed request records its error code, falling back to push_failed when the
            // response has none.
            lastError = response.ErrorCode ?? "push_failed";
            var actionRequiredCode = response.ErrorCode;

            // For these codes the files are dropped rather than backed off, and each key's cached
            // doc is marked own-cloud carrying the code. No retry deadline is recorded.
            if (actionRequiredCode is not null &&
                (actionRequiredCode.StartsWith("action_required.", StringComparison.Ordinal) ||
                 actionRequiredCode == "activation_demoted" || actionRequiredCode == "guest_read_only"))
            {
                var index = CloudSettingsStore.ReadSpaceIndex(userId, spaceDir);
                var cached = index is not null
                    ? new Dictionary<string, CloudSettingsStore.CachedDoc>(index.Documents)
                    : new Dictionary<string, CloudSettingsStore.CachedDoc>();
                for (var position = 0; position < carried.Count; position++)
                {
                    var outboxKey = carried[position].Entry.Key;
                    DeleteOutboxMembers(members, carried[position]);
                    cached.TryGetValue(outboxKey, out var prior);
                    // Keeps the prior version, hash and deleted flag, changing only state, code
                    // and update time. A key with no cached doc gets a new id and version 0.
                    cached[outboxKey] = new CloudSettingsStore.CachedDoc
                    {
                        DocumentId = prior?.DocumentId ?? Guid.NewGuid(),
                        Version = prior?.Version ?? 0,
                        Sha256 = prior?.Sha256,
                        Size = prior?.Size ?? 0,
                        Deleted = prior?.Deleted ?? false,
                        UpdatedAtUtc = DateTime.UtcNow,
                        DeviceName = prior?.DeviceName,
                        State = CloudSettingsStore.CachedDocStateOwnCloud,
                        Code = actionRequiredCode
                    };
                }

                // Without an index, a new one is written with a fresh epoch, version 0 and the
                // current time as the join time.
                if (index is not null)
                {
                    CloudSettingsStore.WriteSpaceIndex(
                        userId,
                        spaceDir,
                        index.Epoch,
                        index.SpaceVersion,
                        index.JoinedAtUtc,
                        cached);
                }
                else
                {
                    CloudSettingsStore.WriteSpaceIndex(
                        userId,
                        spaceDir,
                        Guid.NewGuid(),
                        0,
                        DateTime.UtcNow,
                        cached);
                }

                return;
            }

            // Retry-After is rounded up to whole seconds, at least 1: 2.3 s becomes 3 and 0.2 s
            // becomes 1. Every op in the batch gets the same deadline.
            int? retryAfterSeconds = response.RetryAfter.HasValue
                ? Math.Max(1, (int)Math.Ceiling(response.RetryAfter.Value.TotalSeconds))
                : null;
            for (var position = 0; position < carried.Count; position++)
            {
                ApplyBackoff(target, carried[position], response.ErrorCode, retryAfterSeconds);
            }

            return;
        }

        lastError = null;
        // A successful request clears lastError before the per-op results are applied; single ops
        // can still be backed off.
        ApplyPushResults(userId, spaceDir, target, members, sent, carried, response.Data.Results);
    }

    private void ApplyPushResults(
        Guid userId,
        string spaceDir,
        SpaceTarget target,
        Dictionary<CloudSettingsStore.OutboxFile, List<CloudSettingsStore.OutboxFile>> members,
        List<CloudSettingsApiClient.CloudSettingsBatchOpDto> sent,
        List<CloudSettingsStore.OutboxFile> carried,
        List<CloudSettingsApiClient.CloudSettingsOpResultDto> results)
    {
        // A copy of the index's documents is edited and written back once, only if some op changed
        // it.
        var index = CloudSettingsStore.ReadSpaceIndex(userId, spaceDir);
        var cached = index is not null
            ? new Dictionary<string, CloudSettingsStore.CachedDoc>(index.Documents)
            : new Dictionary<string, CloudSettingsStore.CachedDoc>();
        var indexChanged = false;

        // sent and carried are parallel lists, and the loop stops at the shorter of the two.
        for (var position = 0; position < sent.Count && position < carried.Count; position++)
        {
            var dto = sent[position];
            var file = carried[position];
            // Results are matched by ClientOpId first, then by key. An op with no matching result
            // is backed off with the code action_required, and its files stay queued.
            var result = results.FirstOrDefault(r => r.ClientOpId.HasValue && r.ClientOpId.Value == dto.ClientOpId)
                ?? results.FirstOrDefault(r => string.Equals(r.Key, dto.Key, StringComparison.Ordinal));

            if (result is null)
            {
                ApplyBackoff(target, file, "action_required", null);
            }
            else if (result.Status == CloudSettingsOpStatus.Ok || result.Status == CloudSettingsOpStatus.Converged)
            {
                // On Ok or Converged, the key's whole file group leaves the outbox and its backoff
                // resets.
                DeleteOutboxMembers(members, file);
                ClearBackoff(target, file.Entry.Key, dto.Op);

                // Only puts with a returned version update the cache; a delete's effect arrives
                // with the pull that follows the push.
                if (dto.Op == CloudSettingsStore.OutboxOpPut && result.Version is { } version)
                {
                    cached.TryGetValue(dto.Key, out var prior);
                    cached[dto.Key] = new CloudSettingsStore.CachedDoc
                    {
                        DocumentId = prior?.DocumentId ?? Guid.NewGuid(),
                        Version = version,
                        Sha256 = dto.Sha256,
                        Size = dto.SizeBytes,
                        Deleted = false,
                        UpdatedAtUtc = DateTime.UtcNow,
                        DeviceName = prior?.DeviceName,
                        State = CloudSettingsStore.CachedDoc.StateConverged,
                        Code = null
                    };
                    indexChanged = true;
                }
            }
            else if (result.Status == CloudSettingsOpStatus.Conflict)
            {
                // On Conflict, the newest local payload, when readable, is kept as the space's
                // conflict copy before its files are deleted.
                var localBytes = CloudSettingsStore.ReadOutboxContent(userId, file.Path);
                if (localBytes is not null)
                {
                    CloudSettingsStore.WriteConflictLocal(userId, spaceDir, localBytes);
                }

                DeleteOutboxMembers(members, file);
                ClearBackoff(target, file.Entry.Key, dto.Op);

                cached.TryGetValue(dto.Key, out var prior);
                // The cached version moves to the server's current version when one is given, else
                // keeps the prior version. Hash and size stay the prior ones.
                cached[dto.Key] = new CloudSettingsStore.CachedDoc
                {
                    DocumentId = prior?.DocumentId ?? Guid.NewGuid(),
                    Version = result.Current ?? prior?.Version ?? 0,
                    Sha256 = prior?.Sha256,
                    Size = prior?.Size ?? 0,
                    Deleted = false,
                    UpdatedAtUtc = DateTime.UtcNow,
                    DeviceName = prior?.DeviceName,
                    State = CloudSettingsStore.CachedDocStateConflict,
                    Code = null
                };
                indexChanged = true;
            }
            else if (result.Status == CloudSettingsOpStatus.ConvergedDuringForce)
            {
                // ConvergedDuringForce removes the files like a success, but marks the doc
                // own-cloud with the server's code and leaves its version and hash as they were.
                DeleteOutboxMembers(members, file);
                ClearBackoff(target, file.Entry.Key, dto.Op);

                cached.TryGetValue(dto.Key, out var prior);
                cached[dto.Key] = new CloudSettingsStore.CachedDoc
                {
                    DocumentId = prior?.DocumentId ?? Guid.NewGuid(),
                    Version = prior?.Version ?? 0,
                    Sha256 = prior?.Sha256,
                    Size = prior?.Size ?? 0,
                    Deleted = prior?.Deleted ?? false,
                    UpdatedAtUtc = DateTime.UtcNow,
                    DeviceName = prior?.DeviceName,
                    State = CloudSettingsStore.CachedDocStateOwnCloud,
                    Code = result.Code
                };
                indexChanged = true;
            }
            else
            {
                // Any other status defers the op, passing the status as the logged code; the files
                // stay queued.
                ApplyBackoff(target, file, result.Status, null);
            }
        }

        // Reuses epoch, space version and join time, so the next pull still asks from the same
        // version.
        if (indexChanged && index is not null)
        {
            CloudSettingsStore.WriteSpaceIndex(
                userId,
                spaceDir,
                index.Epoch,
                index.SpaceVersion,
                index.JoinedAtUtc,
                cached);
            return;
        }

        if (indexChanged)
        {
            // With no prior index, a new one is written with a fresh epoch and version 0, so the
            // next pull requests the space since 0.
            CloudSettingsStore.WriteSpaceIndex(
                userId,
                spaceDir,
                Guid.NewGuid(),
                0,
                DateTime.UtcNow,
                cached);
        }
    }

    /// <summary>Keep the outbox payload as the local conflict copy, mark the cached document conflicted and drop the outbox file.</summary>
    private void PreserveLocalCopy(Guid userId, CloudSettingsStore.OutboxFile file)
    {
        // The space is resolved from the file's own entry; if it cannot be resolved, the file is
        // kept and tried again on the next push.
        var entry = file.Entry;
        var target = new SpaceTarget(entry.Scope, entry.AccountId, entry.ProductKey);
        if (!TryResolveSpace(userId, target, target.ProductKey, out _, out _, out _, out var spaceDir))
        {
            return;
        }

        var content = CloudSettingsStore.ReadOutboxContent(userId, file.Path);
        if (content is not null)
        {
            // Missing content does not stop the steps below: the index is still updated and the
            // outbox file deleted.
            CloudSettingsStore.WriteConflictLocal(userId, spaceDir, content);
        }

        var index = CloudSettingsStore.ReadSpaceIndex(userId, spaceDir);
        // Only an existing, non-deleted cached doc is marked conflicted. doc is the same object
        // the copied dictionary holds, so the state change goes into the written index.
        if (index is not null && index.Documents.TryGetValue(entry.Key, out var doc) && !doc.Deleted)
        {
            var documents = new Dictionary<string, CloudSettingsStore.CachedDoc>(index.Documents);
            doc.State = CloudSettingsStore.CachedDocStateConflict;
            doc.Code = null;
            CloudSettingsStore.WriteSpaceIndex(userId, spaceDir, index.Epoch, index.SpaceVersion, index.JoinedAtUtc, documents);
        }

        // Removed only after the copy and index are written, so an exception earlier leaves the
        // file to be preserved again.
        CloudSettingsStore.DeleteOutboxFile(file.Path);
        logger.Info("Cloud settings local copy preserved for " + SafeKey(entry.Key));
    }

    // --- pull ---

    /// <summary>
    /// Pull every known space since its last version, following up on spaces that report more data
    /// (or a new epoch) for a bounded number of rounds.
    /// </summary>
    private async Task PullAsync(Guid userId)
    {
        // An empty request, with no bindings, still counts as a pull, so the pull interval
        // restarts.
        var pending = BuildSyncRequest(userId);
        if (pending.Count == 0)
        {
            lastPullUtc = DateTime.UtcNow;
            return;
        }

        var round = 0;
        // A pull makes at most 25 requests; each round sends only the spaces that asked for more
        // data or changed epoch.
        while (pending.Count > 0 && round++ < 25)
        {
            var response = await apiClient.SyncAsync(pending).ConfigureAwait(false);
            if (!response.IsSuccess || response.Data is null)
            {
                lastError = response.ErrorCode ?? "pull_failed";
                ApplyPullBackoff(response.RetryAfter);
                return;
            }

            var next = new List<CloudSettingsApiClient.CloudSettingsSyncRequestSpaceDto>();
            foreach (var space in response.Data.Spaces)
            {
                // An epoch change wipes the space and re-requests it from version 0 in the next
                // round, without applying this round's items.
                if (space.EpochChanged)
                {
                    CloudSettingsStore.WipeSpace(userId, PulledSpaceDirName(space.Scope, space.ScopeId, space.AccountId));
                    next.Add(new CloudSettingsApiClient.CloudSettingsSyncRequestSpaceDto
                    {
                        Scope = space.Scope,
                        ScopeId = space.ScopeId,
                        AccountId = space.AccountId,
                        Since = 0,
                        Epoch = null
                    });
                    continue;
                }

                // A failed content fetch aborts the whole pull with backoff. Spaces already
                // applied this round keep their new index; the rest keep their old versions.
                if (!await ApplyPullResultAsync(userId, space).ConfigureAwait(false))
                {
                    lastError = "content_fetch_failed";
                    ApplyPullBackoff(null);
                    return;
                }

                // Asks again from the version just written, carrying the epoch the server
                // returned.
                if (space.HasMore)
                {
                    next.Add(new CloudSettingsApiClient.CloudSettingsSyncRequestSpaceDto
                    {
                        Scope = space.Scope,
                        ScopeId = space.ScopeId,
                        AccountId = space.AccountId,
                        Since = space.SpaceVersion,
                        Epoch = space.Epoch
                    });
                }
            }

            pending = next;
        }

        // Hitting the round cap still counts as a completed pull below; the remaining spaces
        // resume from their saved versions next time.
        if (pending.Count > 0)
        {
            logger.Warning("Cloud settings pull stopped with spaces still pending.", null);
        }

        // Success resets error, backoff and failure count, and lastPullUtc set here starts the
        // next 60 s wait.
        lastError = null;
        lastPullUtc = DateTime.UtcNow;
        pullBackoffUntil = DateTime.MinValue;
        pullFailureCount = 0;
    }

    private void ApplyPullBackoff(TimeSpan? retryAfter)
    {
        DateTime until;
        // Retry-After is honored with a 1 s floor. Otherwise the wait is 30 s doubled per earlier
        // failure, with the exponent capped at 5 and the total at 600 s: 0 failures give 30 s, 1
        // gives 60, 2 gives 120, 3 gives 240, 4 gives 480, and 5 or more give 600.
        if (retryAfter.HasValue)
        {
            until = DateTime.UtcNow.AddSeconds(Math.Max(1d, retryAfter.Value.TotalSeconds));
        }
        else
        {
            var seconds = Math.Min(600d, 30d * Math.Pow(2d, Math.Min(pullFailureCount, 5)));
            until = DateTime.UtcNow.AddSeconds(seconds);
        }

        // Counted after the delay is computed, so the first failure waits 30 s.
        pullFailureCount++;
        pullBackoffUntil = until;
    }

    /// <summary>
    /// Every space this user has touched: their bound products and studios, and the org space of each
    /// of those studios for every org they belong to — capped at the server's request limit.
    /// </summary>
    private List<CloudSettingsApiClient.CloudSettingsSyncRequestSpaceDto> BuildSyncRequest(Guid userId)
    {
        // Each binding adds its product and studio spaces, and studio ids are collected to build
        // org spaces. Since is the cached space version, or 0 with no index, and Epoch is the
        // cached epoch.
        var request = new List<CloudSettingsApiClient.CloudSettingsSyncRequestSpaceDto>();
        var studioIds = new HashSet<Guid>();

        foreach (var productKey in CloudSettingsStore.ListBindings(userId))
        {
            // A listed key whose binding file cannot be read is skipped.
            var binding = CloudSettingsStore.ReadBindingFile(productKey);
            if (binding is null)
            {
                continue;
            }

            studioIds.Add(binding.StudioId);

            var productDir = CloudSettingsStore.SpaceDirName("product", binding.ProductId, null);
            var productIndex = CloudSettingsStore.ReadSpaceIndex(userId, productDir);
            request.Add(new CloudSettingsApiClient.CloudSettingsSyncRequestSpaceDto
            {
                Scope = CloudSettingsScopeKind.Product,
                ScopeId = binding.ProductId,
                Since = productIndex?.SpaceVersion ?? 0,
                Epoch = productIndex?.Epoch
            });

            var studioDir = CloudSettingsStore.SpaceDirName("studio", binding.StudioId, null);
            var studioIndex = CloudSettingsStore.ReadSpaceIndex(userId, studioDir);
            request.Add(new CloudSettingsApiClient.CloudSettingsSyncRequestSpaceDto
            {
                Scope = CloudSettingsScopeKind.Studio,
                ScopeId = binding.StudioId,
                Since = studioIndex?.SpaceVersion ?? 0,
                Epoch = studioIndex?.Epoch
            });
        }

        // Org spaces are the cross product of cached orgs and bound studios: 2 orgs × 3 studios
        // add 6 entries.
        var orgs = CloudSettingsStore.ReadOrgs(userId);
        if (orgs is not null)
        {
            foreach (var org in orgs)
            {
                foreach (var studioId in studioIds)
                {
                    var dir = CloudSettingsStore.SpaceDirName("org", org.AccountId, studioId);
                    var index = CloudSettingsStore.ReadSpaceIndex(userId, dir);
                    request.Add(new CloudSettingsApiClient.CloudSettingsSyncRequestSpaceDto
                    {
                        Scope = CloudSettingsScopeKind.Organization,
                        ScopeId = studioId,
                        AccountId = org.AccountId,
                        Since = index?.SpaceVersion ?? 0,
                        Epoch = index?.Epoch
                    });
                }
            }
        }

        // Only the first MaxRequestItems entries are sent, and org entries come last, so they are
        // cut first. Example: 20 bindings give 40 entries, and 2 orgs × 10 studios add 20 org
        // entries, of which only 10 are kept.
        return request.Take(MaxRequestItems).ToList();
    }

    /// <summary>
    /// The directory of a space the server names: an org space is keyed by its account first and
    /// its studio second, as the pull request and the push write it.
    /// </summary>
    private static string PulledSpaceDirName(CloudSettingsScopeKind scope, Guid scopeId, Guid? accountId) =>
        scope == CloudSettingsScopeKind.Organization && accountId is { } account
            ? CloudSettingsStore.SpaceDirName(ScopeNames.Organization, account, scopeId)
            : CloudSettingsStore.SpaceDirName(scope.ToString(), scopeId, accountId);

    private async Task<bool> ApplyPullResultAsync(
        Guid userId,
        CloudSettingsApiClient.CloudSettingsSyncResponseSpaceDto result)
    {
        // The directory comes from the scope, scope id and account the server returned.
        var dir = PulledSpaceDirName(result.Scope, result.ScopeId, result.AccountId);

        // Unauthorized prunes every local space and queued write of that org account, not just
        // this space; a result with no account id removes nothing.
        if (result.Status == CloudSettingsSpaceStatus.Unauthorized)
        {
            // The user lost access to this org — drop its local data and pending writes.
            PruneLostOrg(userId, result.AccountId);
            return true;
        }

        // NotFound drops the local space; the request builder still asks for it while its binding
        // remains.
        if (result.Status == CloudSettingsSpaceStatus.NotFound)
        {
            CloudSettingsStore.WipeSpace(userId, dir);
            return true;
        }

        // FeatureUnavailable leaves the cached index unchanged and does not count as a failure.
        if (result.Status == CloudSettingsSpaceStatus.FeatureUnavailable)
        {
            logger.Debug($"Sync space {result.Scope} returned feature_unavailable; keeping local cache.");
            return true;
        }

        // The index is read after the wipe, and on an epoch change the document map starts empty
        // either way.
        if (result.EpochChanged)
        {
            CloudSettingsStore.WipeSpace(userId, dir);
        }

        var existingIndex = CloudSettingsStore.ReadSpaceIndex(userId, dir);
        var cached = existingIndex is not null && !result.EpochChanged
            ? new Dictionary<string, CloudSettingsStore.CachedDoc>(existingIndex.Documents)
            : new Dictionary<string, CloudSettingsStore.CachedDoc>();

        foreach (var doc in result.Items)
        {
            var sha256 = doc.Sha256;
            // When content is not inline, it is fetched by version id: from the org endpoint for
            // an org space with an account, otherwise by scope.
            if (!doc.IsDeleted && string.IsNullOrEmpty(doc.Content) && !string.IsNullOrEmpty(sha256))
            {
                // Content is not inline — fetch it.
                var fetch = result.Scope == CloudSettingsScopeKind.Organization && result.AccountId is { } accountForFetch
                    ? await apiClient.GetOrgContentAsync(accountForFetch, result.ScopeId, doc.VersionId).ConfigureAwait(false)
                    : await apiClient.GetContentAsync(result.Scope, result.ScopeId, doc.VersionId).ConfigureAwait(false);
                if (!fetch.IsSuccess || fetch.Data is null)
                {
                    // A 410 status skips only this item, which gets no index entry this round. Any
                    // other failure returns false, and the space's index is not written.
                    if (fetch.StatusCode == 410)
                    {
                        logger.Info($"Sync GC'd content, skipping fetch for {SafeKey(doc.Key)}");
                        continue;
                    }

                    return false;
                }

                CloudSettingsStore.WriteBlob(userId, dir, sha256, fetch.Data);
            }
            else if (!doc.IsDeleted && !string.IsNullOrEmpty(doc.Content) && !string.IsNullOrEmpty(sha256))
            {
                try
                {
                    // Inline content is base64, and a decode failure skips the item the same way a
                    // 410 does.
                    CloudSettingsStore.WriteBlob(userId, dir, sha256, Convert.FromBase64String(doc.Content));
                }
                catch (FormatException)
                {
                    logger.Warning($"Inline content decode failed for {SafeKey(doc.Key)}", null);
                    continue;
                }
            }

            // A preserved conflict or rejected local state survives a pull that brings nothing newer.
            string? state = CloudSettingsStore.CachedDoc.StateConverged;
            string? code = null;
            // Example: a cached conflict at version 7 and a pulled version 7 keep the conflict
            // state and its code; a pulled version 8 becomes converged.
            if (cached.TryGetValue(doc.Key, out var prior) && prior.Version >= doc.Version &&
                (prior.State == CloudSettingsStore.CachedDocStateConflict || prior.State == CloudSettingsStore.CachedDocStateOwnCloud))
            {
                state = prior.State;
                code = prior.Code;
            }

            // Deleted docs and docs without a hash get no blob but still get an index entry.
            cached[doc.Key] = new CloudSettingsStore.CachedDoc
            {
                DocumentId = doc.DocumentId,
                Version = doc.Version,
                Sha256 = sha256,
                Size = doc.SizeBytes,
                Deleted = doc.IsDeleted,
                UpdatedAtUtc = doc.UpdatedAt,
                DeviceName = doc.DeviceName,
                State = state,
                Code = code
            };
        }

        // Epoch and space version come from the server. The join time carries over from the
        // existing index, or stays null when there was none.
        CloudSettingsStore.WriteSpaceIndex(
            userId,
            dir,
            result.Epoch,
            result.SpaceVersion,
            existingIndex?.JoinedAtUtc,
            cached);

        return true;
    }

    /// <summary>
    /// A null account id leaves everything as it is.
    /// </summary>
    private void PruneLostOrg(Guid userId, Guid? accountId)
    {
        if (accountId is null)
        {
            return;
        }

        // Space directories whose names start with this prefix and the account's 32-digit N-format
        // id belong to the org, and each one is wiped.
        var prefix = "so-" + accountId.Value.ToString("N") + "-";
        foreach (var dir in CloudSettingsStore.ListSpaceDirNames(userId, prefix))
        {
            CloudSettingsStore.WipeSpace(userId, dir);
        }

        var orgs = CloudSettingsStore.ReadOrgs(userId);
        if (orgs is not null)
        {
            // The account is removed from the cached org list, and the session seed is reset so
            // the next heartbeat recomputes the entitled org.
            CloudSettingsStore.WriteOrgs(userId, orgs.Where(o => o.AccountId != accountId.Value).ToList());
            lastSessionSeed = null;
        }

        foreach (var file in CloudSettingsStore.ReadOutbox(userId))
        {
            // Only org-scope writes for this account are dropped; product and studio writes stay
            // queued.
            if (file.Entry.Scope == OutboxScopeOrganization && file.Entry.AccountId == accountId.Value)
            {
                CloudSettingsStore.DeleteOutboxFile(file.Path);
            }
        }
    }

    // --- helpers ---

    private static string SafeKey(string key)
    {
        // Example: a 16-character key is logged as its first 12 characters followed by an
        // ellipsis.
        if (key.Length > 12)
        {
            return key.Substring(0, 12) + "…";
        }

        return key;
    }

    private static string Sha256Hex(byte[] content)
    {
        using var sha256 = SHA256.Create();
        // Lowercase hex without separators, the form compared against entry.Sha256.
        return BitConverter.ToString(sha256.ComputeHash(content)).Replace("-", string.Empty).ToLowerInvariant();
    }

    private static Guid DeterministicGuid(string seed)
    {
        using var sha256 = SHA256.Create();
        // The first 16 bytes of the SHA-256 of the UTF-8 seed become the Guid, so equal seeds
        // always give equal ids.
        return new Guid(sha256.ComputeHash(Encoding.UTF8.GetBytes(seed)).AsSpan(0, 16));
    }

    private static Guid? ParseDeviceId(string? deviceId)
    {
        // The id must be exactly 32 characters. It is parsed two hex digits per byte and passed to
        // the Guid byte-array constructor in string order; any bad pair makes the result null.
        if (string.IsNullOrEmpty(deviceId) || deviceId.Length != 32)
        {
            return null;
        }

        try
        {
            var bytes = new byte[16];
            for (var position = 0; position < 16; position++)
            {
                bytes[position] = byte.Parse(deviceId.Substring(position * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return new Guid(bytes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string BackoffKey(SpaceTarget target, string key, string op)
    {
        // Example: studio scope, no account, product key p and key k give "2||p|k|" followed by
        // the op.
        return target.Describe(key) + "|" + op;
    }

    private void ApplyBackoff(
        SpaceTarget target,
        CloudSettingsStore.OutboxFile file,
        string? errorCode,
        int? retryAfterSeconds)
    {
        var backoffKey = BackoffKey(target, file.Entry.Key, file.Entry.Op);
        // The failure count before this call sets the delay, and the stored count then goes up by
        // one.
        opFailureCounts.TryGetValue(backoffKey, out var failures);
        opFailureCounts[backoffKey] = failures + 1;

        DateTime until;
        if (retryAfterSeconds.HasValue)
        {
            // A server Retry-After takes precedence, with a 1 s floor.
            until = DateTime.UtcNow.AddSeconds(Math.Max(1, retryAfterSeconds.Value));
        }
        else
        {
            // Example: 0 earlier failures give 5 s, 3 give 40 s, and 6 or more give 320 s, clipped
            // to 300 s. Jitter then scales by 0.80 to 1.196, because GetInt32 returns 0 to 99.
            var ms = Math.Min(PerOpBackoffMaxMs, PerOpBackoffBaseMs * (long)Math.Pow(2, Math.Min(failures, 6)));
            var jitter = 0.8 + 0.4 * (RandomNumberGenerator.GetInt32(0, 100) / 100.0);
            until = DateTime.UtcNow.AddMilliseconds(ms * jitter);
        }

        // PushSpaceAsync skips this key and op until the deadline passes.
        opBackoffUntil[backoffKey] = until;

        logger.Debug($"Push deferred for {SafeKey(file.Entry.Key)} (until {until:u}, failure {errorCode}).");
    }

    private static void DeleteOutboxMembers(
        Dictionary<CloudSettingsStore.OutboxFile, List<CloudSettingsStore.OutboxFile>> members,
        CloudSettingsStore.OutboxFile file)
    {
        // The group holds every outbox file of the sent key, so older superseded writes leave with
        // the newest; a file not in the map is deleted alone.
        if (members.TryGetValue(file, out var groupFiles))
        {
            foreach (var member in groupFiles)
            {
                CloudSettingsStore.DeleteOutboxFile(member.Path);
            }
        }
        else
        {
            CloudSettingsStore.DeleteOutboxFile(file.Path);
        }
    }

    /// <summary>
    /// Both deadline and failure count are dropped, so the next failure starts again at the base
    /// delay.
    /// </summary>
    private void ClearBackoff(SpaceTarget target, string key, string op)
    {
        opBackoffUntil.Remove(BackoffKey(target, key, op));
        opFailureCounts.Remove(BackoffKey(target, key, op));
    }

    private static bool TryResolveSpace(
        Guid userId,
        SpaceTarget target,
        string? productKey,
        out CloudSettingsScopeKind scope,
        out Guid scopeId,
        out Guid? accountId,
        out string spaceDir)
    {
        scope = CloudSettingsScopeKind.Product;
        scopeId = Guid.Empty;
        accountId = null;
        spaceDir = string.Empty;

        // Every scope, org included, needs the product's cached binding, because the studio id
        // comes from it.
        if (string.IsNullOrEmpty(productKey))
        {
            return false;
        }

        var binding = CloudSettingsStore.ReadBinding(userId, productKey);
        if (binding is null)
        {
            return false;
        }

        switch (target.Scope)
        {
            case OutboxScopeProduct:
                scope = CloudSettingsScopeKind.Product;
                scopeId = binding.ProductId;
                spaceDir = CloudSettingsStore.SpaceDirName("product", binding.ProductId, null);
                return true;
            case OutboxScopeStudio:
                scope = CloudSettingsScopeKind.Studio;
                scopeId = binding.StudioId;
                spaceDir = CloudSettingsStore.SpaceDirName("studio", binding.StudioId, null);
                return true;
            case OutboxScopeOrganization:
                // An org write needs an account id that is still in the cached org list; otherwise
                // it is skipped and stays queued.
                if (!target.AccountId.HasValue)
                {
                    return false;
                }

                var orgs = CloudSettingsStore.ReadOrgs(userId);
                if (orgs is null || !orgs.Any(o => o.AccountId == target.AccountId.Value))
                {
                    return false;
                }

                scope = CloudSettingsScopeKind.Organization;
                scopeId = binding.StudioId;
                accountId = target.AccountId.Value;
                spaceDir = CloudSettingsStore.SpaceDirName("org", target.AccountId.Value, binding.StudioId);
                return true;
            default:
                // Unknown scope values resolve to nothing, which leaves the file queued.
                return false;
        }
    }

    private static int CountConflicts(Guid userId)
    {
        var count = 0;
        foreach (var binding in CloudSettingsStore.ReadAllBindings(userId))
        {
            var productDir = CloudSettingsStore.SpaceDirName("product", binding.ProductId, null);
            var studioDir = CloudSettingsStore.SpaceDirName("studio", binding.StudioId, null);
            count += CountConflictsInSpace(userId, productDir);
            count += CountConflictsInSpace(userId, studioDir);
        }

        return count;
    }

    private static int CountConflictsInSpace(Guid userId, string spaceDir)
    {
        var index = CloudSettingsStore.ReadSpaceIndex(userId, spaceDir);
        if (index is null)
        {
            return 0;
        }

        // Only docs in the conflict state are counted; own-cloud docs are not.
        return index.Documents.Values.Count(d => d.State == CloudSettingsStore.CachedDocStateConflict);
    }

    private void RaiseSyncStateChanged(Guid userId)
    {
        try
        {
            // The snapshot is read fresh from the store. Handler exceptions are logged and
            // swallowed so they never fail the cycle.
            SyncStateChanged?.Invoke(this, TakeSnapshot());
        }
        catch (Exception ex)
        {
            logger.Debug($"Sync state change notification failed: {ex.Message}");
        }
    }

    /// <summary>One timer- or nudge-driven cycle; releases the running flag when done.</summary>
    private async Task RunCycleGuardedAsync()
    {
        try
        {
            // Exceptions are logged at debug level and dropped, so a failed cycle never faults the
            // timer or nudge task.
            await RunCycleAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.Debug($"Cloud settings sync cycle failed unexpectedly: {ex.Message}");
        }
        finally
        {
            // Always cleared, so the next timer tick or nudge can start a cycle even after a
            // failure.
            Interlocked.Exchange(ref cycleRunning, 0);
        }
    }

    /// <summary>The space an outbox file targets: its scope, org account and product key.</summary>
    private sealed class SpaceTarget
    {
        internal SpaceTarget(int scope, Guid? accountId, string? productKey)
        {
            Scope = scope;
            AccountId = accountId;
            ProductKey = productKey;
        }

        internal int Scope { get; }

        internal Guid? AccountId { get; }

        internal string? ProductKey { get; }

        internal string Describe(string key)
        {
            // A null account or product key prints as empty text between the separators.
            return $"{Scope}|{AccountId}|{ProductKey}|{key}";
        }

        public override bool Equals(object? obj)
        {
            // Value equality on all three fields, with the product key compared ordinally, lets
            // GroupBy in PushAsync collect files per space.
            return obj is SpaceTarget other &&
                   other.Scope == Scope &&
                   other.AccountId == AccountId &&
                   string.Equals(other.ProductKey, ProductKey, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Scope, AccountId, ProductKey);
        }
    }
}
