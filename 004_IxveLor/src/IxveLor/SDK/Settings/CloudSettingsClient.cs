/*
 * Gives a product read and write access to cloud-settings documents in three scopes (product,
 * studio and organization), backed by a local snapshot cache and an outbox. Clients are shared per
 * product key through a process-wide dictionary. Reads and change queries first read the signed-in
 * header. They then resolve the scope to a cache path through the product's link and the panel's
 * memberships, look the key up in that snapshot, and scan the outbox for a queued write to the
 * same address. Writes check key, size, sign-in and scope access, compare the expected version
 * against the cached head, persist a record through SettingsSnapshotWriter and queue a manual
 * sync.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Licensing;

namespace IxveLor.SDK.Settings;

/// <summary>
/// Public entry point for cloud settings: per-product, per-studio and per-organization
/// documents read from the local cache and written through the product's outbox.
/// </summary>
public sealed class CloudSettingsClient
{
    // One client per product key inside the process.
    private static readonly ConcurrentDictionary<string, CloudSettingsClient> Instances =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Used by PanelFresh: the header's UpdatedAt must lie within this many seconds of the current
    /// UTC time for Availability to report Ready.
    /// </summary>
    private const int PanelFreshnessSeconds = 60;

    /// <summary>
    /// Outbox writer bound to this product key; Enqueue persists every accepted Put, Delete and
    /// AskConflict through it.
    /// </summary>
    private readonly SettingsSnapshotWriter _product;
    private readonly string _productKey;

    /// <summary>
    /// Backing delegate of the Changed event; OnChanged raises it, and HasSubscribers tests it for
    /// null.
    /// </summary>
    private EventHandler<CloudSettingsChangedEventArgs>? _changed;

    private CloudSettingsClient(string productKey)
    {
        _productKey = productKey;
        _product = new SettingsSnapshotWriter(productKey);
    }

    /// <summary>The cloud-settings client of a product, shared within the process.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static CloudSettingsClient For(string productKey) => GetOrCreate(productKey, Assembly.GetCallingAssembly());

    /// <summary>
    /// Returns the client for this product. Safe to call several times, from several classes:
    /// the instance is created once per product key inside the process.
    /// A whitespace key yields a new client with an empty key that addresses no space.
    /// </summary>
    internal static CloudSettingsClient GetOrCreate(string? productKey, Assembly assembly)
    {
        // The result is not stored in Instances, so each call with a blank key returns a distinct
        // instance, and handlers on one are not seen by another.
        if (string.IsNullOrWhiteSpace(productKey))
        {
            return new CloudSettingsClient(string.Empty);
        }

        // ConcurrentDictionary may run the factory more than once when callers race on a new key,
        // so the diagnostic can be written more than once, but only one stored client is returned
        // to all callers.
        return Instances.GetOrAdd(productKey, static (key, asm) =>
        {
            IxveLorLicense.WriteDiagnostic($"[IxveLor Cloud Settings] {Abbrev(key)}! {asm.GetName().Name}.");
            return new CloudSettingsClient(key);
        }, assembly);
    }

    /// <summary>
    /// Shortens keys longer than 8 characters to their first 8 plus an ellipsis; a 12-character key
    /// prints as its first 8 characters followed by the ellipsis, and an 8-character key prints
    /// unchanged.
    /// </summary>
    private static string Abbrev(string key) => key.Length > 8 ? key[..8] + "…" : key;

    /// <summary>
    /// The product key this client is scoped to.
    /// </summary>
    public string ProductKey => _productKey;

    public event EventHandler<CloudSettingsChangedEventArgs>? Changed
    {
        add
        {
            // Every add registers this client with CloudSettingsWatcher again, after the handler
            // is attached.
            _changed += value;
            CloudSettingsWatcher.Register(this);
        }
        remove
        {
            // Removing a handler only detaches it; once the last one is gone, HasSubscribers
            // reports false.
            _changed -= value;
        }
    }

    internal bool HasSubscribers => _changed is not null;

    internal CloudSettingsScope DefaultScope => CloudSettingsScope.Product;

    /// <summary>
    /// Whether cloud settings can be used right now: signed in, bound, and the panel seen recently.
    /// </summary>
    public CloudSettingsAvailability Availability
    {
        get
        {
            // The checks run in a fixed order and the first failure decides. With no header the
            // result is Unavailable, and an inactive header gives SignedOut. An empty key or a
            // missing link gives NotBound, and a stale panel gives PanelNotRunning. For example, a
            // signed-in, bound participant whose header was updated 90 seconds ago gets
            // PanelNotRunning.
            var identity = CloudSettingsLoader.CloudSettingsHeader.ReadHeader();
            if (identity is null)
            {
                return CloudSettingsAvailability.Unavailable;
            }

            if (!identity.IsActive())
            {
                return CloudSettingsAvailability.SignedOut;
            }

            if (string.IsNullOrEmpty(ProductKey)
                || CloudSettingsLoader.SettingsLink.ReadLink(identity.DocumentId(), ProductKey) is null)
            {
                return CloudSettingsAvailability.NotBound;
            }

            if (!PanelFresh(identity))
            {
                return CloudSettingsAvailability.PanelNotRunning;
            }

            return CloudSettingsAvailability.Ready;
        }
    }

    /// <summary>
    /// The access the signed-in participant has to a scope right now.
    /// </summary>
    public CloudSettingsAccess GetAccess(CloudSettingsScope scope)
    {
        var identity = CloudSettingsLoader.CloudSettingsHeader.ReadHeader();
        if (identity is null || !identity.IsActive())
        {
            return CloudSettingsAccess.None;
        }

        if (scope == CloudSettingsScope.Organization)
        {
            // Organization access comes from the resolved membership: ReadWrite if it is selected,
            // Read otherwise, and None when no membership resolves.
            var organization = PanelOrganization(identity);
            return organization?.Access ?? CloudSettingsAccess.None;
        }

        if (scope == CloudSettingsScope.Product || scope == CloudSettingsScope.Studio)
        {
            // A bound, signed-in participant can read and write its own product and studio.
            var bound = CloudSettingsLoader.SettingsLink.ReadLink(identity.DocumentId(), ProductKey);
            return bound is not null ? CloudSettingsAccess.ReadWrite : CloudSettingsAccess.None;
        }

        // Any other scope value gets no access.
        return CloudSettingsAccess.None;
    }

    /// <summary>
    /// The scope keys this participant can currently address, with their cache paths.
    /// </summary>
    internal List<(CloudSettingsScope Scope, string Key, string WatermarkKey)> BuildScopeKeys(
        CloudSettingsLoader.CloudSettingsHeader identity)
    {
        // Each tuple holds a scope, its folder name and the scoped cache file path under the
        // participant's document id. Nothing is added without a product link; with one, product
        // and studio are always added, and organization only when the panel resolves an
        // organization.
        var result = new List<(CloudSettingsScope, string, string)>();
        var bound = string.IsNullOrEmpty(ProductKey)
            ? null
            : CloudSettingsLoader.SettingsLink.ReadLink(identity.DocumentId(), ProductKey);
        if (bound is null)
        {
            return result;
        }

        var product = CloudSettingsStorage.GetScopeFolderName(CloudSettingsScope.Product, bound.ProductId(), null);
        result.Add((CloudSettingsScope.Product, product, CloudSettingsStorage.GetScopedFilePath(identity.DocumentId(), product)));

        var studio = CloudSettingsStorage.GetScopeFolderName(CloudSettingsScope.Studio, bound.StudioId(), null);
        result.Add((CloudSettingsScope.Studio, studio, CloudSettingsStorage.GetScopedFilePath(identity.DocumentId(), studio)));

        var organization = PanelOrganization(identity);
        if (organization is not null && bound is not null)
        {
            // The organization folder name takes the bound studio id as its parent, so the same
            // organization gets a separate space per studio.
            var orgKey = CloudSettingsStorage.GetScopeFolderName(CloudSettingsScope.Organization, organization.AccountId, bound.StudioId());
            result.Add((CloudSettingsScope.Organization, orgKey, CloudSettingsStorage.GetScopedFilePath(identity.DocumentId(), orgKey)));
        }

        return result;
    }

    /// <summary>
    /// Hands the current delegate, with its event name, to IxveLorLicense.RaiseEventSafely rather
    /// than invoking it directly.
    /// </summary>
    internal void OnChanged(CloudSettingsChangedEventArgs e) =>
        IxveLorLicense.RaiseEventSafely(_changed, e, "Changed");

    /// <summary>
    /// Current organization from the panel's memberships.
    /// </summary>
    public CloudSettingsOrganization? ActiveOrganization
    {
        get
        {
            var identity = CloudSettingsLoader.CloudSettingsHeader.ReadHeader();
            return identity is null ? null : PanelOrganization(identity);
        }
    }

    /// <summary>Reads the local cached document for a key inside a scope.</summary>
    public CloudSettingsReadResult Get(CloudSettingsScope scope, string key)
    {
        // The key is validated before the header is read, so an invalid key returns InvalidKey
        // even when signed out; lookups below use the normalized form.
        var normalized = CloudSettingsStorage.ValidateRelativePath(key);
        if (normalized is null)
        {
            return CloudSettingsReadResult.InvalidKey();
        }

        var identity = CloudSettingsLoader.CloudSettingsHeader.ReadHeader();
        if (identity is null || !identity.IsActive())
        {
            return CloudSettingsReadResult.Unavailable("cloud settings are not signed in");
        }

        var address = ResolveScope(identity, scope);
        if (address is null)
        {
            return CloudSettingsReadResult.Unavailable("space is not addressable");
        }

        // The snapshot is keyed by the scoped cache file path; a missing snapshot means the space
        // has never been pulled, which differs from a missing key.
        var cache = CloudSettingsLoader.CloudSettingsSnapshot.ReadSnapshot(address.GetCacheKey());
        if (cache is null)
        {
            return CloudSettingsReadResult.Unavailable("cache is not pulled yet");
        }

        if (!cache.Entries().TryGetValue(normalized, out var document))
        {
            return CloudSettingsReadResult.NotFound();
        }

        // Scans the outbox files for a queued write to the same product, scope, organization and
        // key, so the result reports a pending local change.
        var pending = PendingUploadExists(
            identity.DocumentId(), scope, address.GetOrganizationId(), normalized);

        // This copy holds metadata without content; it is used only for the tombstone result, so
        // deleted documents never touch the content store.
        var meta = new CloudSettingsDocument(
            document.Key, null, document.Version(), document.SyncState(), document.Owner(), document.ModifiedAt(), document.ContentType(),
            pending);

        if (document.IsDeleted())
        {
            return CloudSettingsReadResult.Deleted(meta);
        }

        // Content is looked up by the document's checksum in the scope's cache; a missing content
        // file gives Unavailable, not NotFound.
        var content = CloudSettingsLoader.ReadFileBytes(address.GetCacheKey(), document.Checksum());
        if (content is null)
        {
            return CloudSettingsReadResult.Unavailable("cached content is missing");
        }

        return CloudSettingsReadResult.Found(
            new CloudSettingsDocument(
                document.Key, content, document.Version(), document.SyncState(), document.Owner(), document.ModifiedAt(), document.ContentType(),
                pending));
    }

    /// <summary>
    /// Queues an upsert for the scoped key. An expected version of -1 is anchored to the cached
    /// head of this key; a base that does not match the cache yields a Conflict carrying the
    /// cached head version. The write is persisted in the product's outbox and returned immediately.
    /// </summary>
    public CloudSettingsWriteResult Put(
        CloudSettingsScope scope, string key, byte[] content, long? expectedVersion = null)
    {
        // Checked here as well as in Enqueue so a null body fails before any key validation.
        if (content is null)
        {
            return CloudSettingsWriteResult.Failed("content is null");
        }

        return Enqueue(scope, key, "Put", content, expectedVersion, differences: null);
    }

    /// <summary>Queues a deletion of the scoped key, using the same optimistic write base rule.</summary>
    public CloudSettingsWriteResult Delete(
        CloudSettingsScope scope, string key, long? expectedVersion = null)
    {
        // Delete is the only operation that passes null content; Enqueue lets it through its body
        // check.
        return Enqueue(scope, key, "Delete", content: null, expectedVersion, differences: null);
    }

    /// <summary>
    /// Queues the local content against the cloud version the user answered a conflict for,
    /// together with the field differences shown.
    /// </summary>
    public CloudSettingsWriteResult AskConflict(
        CloudSettingsScope scope,
        string key,
        byte[] localContent,
        long cloudVersion,
        IReadOnlyList<CloudSettingsFieldDifference>? differences)
    {
        if (localContent is null)
        {
            return CloudSettingsWriteResult.Failed("localContent is null");
        }

        // The cloud version is passed as the expected version, so -1 anchors to the cached head
        // and a mismatch returns Conflict, as with Put.
        return Enqueue(scope, key, "AskConflict", localContent, cloudVersion, differences);
    }

    /// <summary>
    /// The cached documents of a scope whose version is newer than the given one.
    /// </summary>
    public CloudSettingsChangesResult Changes(CloudSettingsScope scope, long sinceVersion)
    {
        // Follows the same header, scope and snapshot steps as Get, except that an unresolvable
        // scope reports NotAddressable instead of Unavailable.
        var identity = CloudSettingsLoader.CloudSettingsHeader.ReadHeader();
        if (identity is null || !identity.IsActive())
        {
            return CloudSettingsChangesResult.Unavailable();
        }

        var address = ResolveScope(identity, scope);
        if (address is null)
        {
            return CloudSettingsChangesResult.NotAddressable();
        }

        var cache = CloudSettingsLoader.CloudSettingsSnapshot.ReadSnapshot(address.GetCacheKey());
        if (cache is null)
        {
            return CloudSettingsChangesResult.Unavailable();
        }

        // Dictionary order is unspecified, so the items are sorted by document key.
        var items = new List<CloudSettingsDocument>();
        // The sort ignores case, so keys differing only by case appear next to each other in a
        // stable order.
        foreach (var document in cache.Entries().Values.OrderBy(
                     d => d.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The comparison is strict and tombstones are not filtered out: with versions 3, 5 and
            // 7 and sinceVersion 5, only version 7 is returned, even if it is deleted.
            if (document.Version() > sinceVersion)
            {
                var pending = PendingUploadExists(
                    identity.DocumentId(), scope, address.GetOrganizationId(), document.Key);
                items.Add(new CloudSettingsDocument(
                    document.Key, null, document.Version(), document.SyncState(), document.Owner(), document.ModifiedAt(), document.ContentType(),
                    pending));
            }
        }

        // The snapshot revision is returned even when no document qualifies, so the caller can
        // advance its cursor.
        return CloudSettingsChangesResult.Ok(cache.Revision(), items);
    }

    /// <summary>
    /// Addresses one resolved space: its scope, the owning id (product, studio or organization
    /// account), the parent studio id for organizations only, and the scoped cache file path.
    /// </summary>
    private sealed class SpaceTarget
    {
        private readonly CloudSettingsScope _scope;
        private readonly Guid _ownerId;
        private readonly Guid? _parentId;
        private readonly string _cacheKey;

        internal SpaceTarget(
            CloudSettingsScope scope, Guid ownerId, Guid? parentId, string cacheKey)
        {
            _scope = scope;
            _ownerId = ownerId;
            _parentId = parentId;
            _cacheKey = cacheKey;
        }

        internal CloudSettingsScope GetScope() => _scope;

        internal Guid GetOwnerId() => _ownerId;

        internal Guid? GetParentId() => _parentId;

        /// <summary>
        /// Only organization spaces report an id here; PendingUploadExists compares it with the
        /// outbox record's ProjectId, where other scopes are expected to hold null.
        /// </summary>
        internal Guid? GetOrganizationId() =>
            GetScope() == CloudSettingsScope.Organization ? GetOwnerId() : null;

        internal string GetCacheKey() => _cacheKey;
    }

    private CloudSettingsWriteResult Enqueue(
        CloudSettingsScope scope,
        string key,
        string operation,
        byte[]? content,
        long? expectedVersion,
        IReadOnlyList<CloudSettingsFieldDifference>? differences)
    {
        // Checks run in this order: key, body presence, size, sign-in, scope access, unchanged
        // content, version base, and finally the outbox write.
        var normalized = CloudSettingsStorage.ValidateRelativePath(key);
        if (normalized is null)
        {
            return CloudSettingsWriteResult.InvalidKey();
        }

        if (content is null && operation != "Delete")
        {
            // Only a deletion may carry no body.
            return CloudSettingsWriteResult.Failed("content is null");
        }

        // The limit is 5 MiB (5 × 1024 × 1024 bytes); an empty body passes this check.
        if (content is not null && content.Length > 0 && content.Length > 5242880L)
        {
            return CloudSettingsWriteResult.TooLarge();
        }

        var identity = CloudSettingsLoader.CloudSettingsHeader.ReadHeader();
        if (identity is null)
        {
            return CloudSettingsWriteResult.Unavailable("cloud settings are not signed in");
        }

        if (!identity.IsActive())
        {
            return CloudSettingsWriteResult.Unavailable("participant is signed out");
        }

        // accountId is set only for organization writes and goes into the outbox record. profileId
        // and organizationProfileId select the scope folder whose cache is compared against.
        Guid? accountId = null;
        Guid profileId;
        Guid? organizationProfileId = null;
        var organization = PanelOrganization(identity);
        var bound = CloudSettingsLoader.SettingsLink.ReadLink(identity.DocumentId(), ProductKey);

        if (scope == CloudSettingsScope.Organization)
        {
            if (organization is null)
            {
                return CloudSettingsWriteResult.Forbidden("no active organization");
            }

            if (organization.Access != CloudSettingsAccess.ReadWrite)
            {
                return CloudSettingsWriteResult.Forbidden("organization access is read-only");
            }

            if (bound is null)
            {
                return CloudSettingsWriteResult.Unavailable("product is not bound yet");
            }

            accountId = organization.AccountId;
            profileId = organization.AccountId;
            organizationProfileId = bound.StudioId();
        }
        else if (scope == CloudSettingsScope.Product)
        {
            // Without a binding the write is still queued locally and a sync is scheduled.
            profileId = bound?.ProductId() ?? Guid.Empty;
            if (bound is null)
            {
                SettingsDispatcher.QueueScheduledSync(ProductKey);
            }
        }
        else if (scope == CloudSettingsScope.Studio)
        {
            // Unlike product writes, studio writes are refused without a binding, although a
            // scheduled sync is still requested.
            if (bound is null)
            {
                SettingsDispatcher.QueueScheduledSync(ProductKey);
                return CloudSettingsWriteResult.Unavailable("product is not bound yet");
            }

            profileId = bound.StudioId();
        }
        else
        {
            // Any scope value other than the three known ones is reported as InvalidKey.
            return CloudSettingsWriteResult.InvalidKey();
        }

        CloudSettingsLoader.CloudSettingsSnapshot? cache = null;
        // The cache is read only when the product is bound; an unbound product write therefore has
        // no head to compare against.
        if (bound is not null)
        {
            var scopeKey = CloudSettingsStorage.GetScopeFolderName(scope, profileId, organizationProfileId);
            cache = CloudSettingsLoader.CloudSettingsSnapshot.ReadSnapshot(
                CloudSettingsStorage.GetScopedFilePath(identity.DocumentId(), scopeKey));
        }

        // A write whose content already equals the cached confirmed document is not queued.
        if (operation == "Put" && cache is not null)
        {
            // The SHA-256 hex of the body is compared ordinally with the cached checksum. A
            // tombstone never counts as equal, so re-putting deleted content is queued.
            var contentHash = CloudSettingsStorage.ComputeSha256Hex(content!);
            if (cache.Entries().TryGetValue(normalized, out var confirmed)
                && !confirmed.IsDeleted()
                && string.Equals(confirmed.Checksum(), contentHash, StringComparison.Ordinal))
            {
                return CloudSettingsWriteResult.Unchanged();
            }
        }

        long? resolvedBase = null;
        if (expectedVersion.HasValue)
        {
            // The -1 sentinel is anchored to the cached head.
            var cachedHead = cache is not null
                             && cache.Entries().TryGetValue(normalized, out var head)
                             && !head.IsDeleted()
                ? head.Version()
                : 0L;
            // Worked example: with expectedVersion -1 and a live cached head at version 4, the
            // base resolves to 4 and matches. An expected version of 3 against that head returns
            // Conflict(4). With no cache, the base is recorded but not checked.
            var resolved = expectedVersion.Value == -1 ? cachedHead : expectedVersion.Value;
            resolvedBase = resolved;
            if (cache is not null && !DocumentVersionMatchesBase(
                    cache, normalized, resolved))
            {
                // The conflict carries the head version a caller can retry with.
                return CloudSettingsWriteResult.Conflict(
                    cache.Entries().TryGetValue(normalized, out var current) && !current.IsDeleted() ? current.Version() : 0L);
            }
        }

        var serializedDifferences = SerializeDifferences(differences);
        // For Delete, content is null and is passed through as null; the writer returns null on
        // failure, which is reported as Failed.
        if (_product.Write(scope, accountId, normalized, operation, resolvedBase, content!,
                serializedDifferences) is null)
        {
            return CloudSettingsWriteResult.Failed("outbox write failed");
        }

        // A manual sync is queued only after the outbox record exists, so the sync can see it.
        SettingsDispatcher.QueueManualSync(ProductKey);
        return CloudSettingsWriteResult.Queued();
    }

    private static bool DocumentVersionMatchesBase(
        CloudSettingsLoader.CloudSettingsSnapshot cache, string key, long expectedVersion)
    {
        // A base of 0 means the key should not exist live: it matches an absent key or a
        // tombstone. Any other base needs a live head with exactly that version, so a tombstone at
        // version 6 fails base 6 and the conflict carries 0.
        var found = cache.Entries().TryGetValue(key, out var head);
        if (expectedVersion == 0)
        {
            // Exactly up to date: no document at all, or an already deleted document.
            return !found || head.IsDeleted();
        }

        return found && !head.IsDeleted() && head.Version() == expectedVersion;
    }

    /// <summary>
    /// The organization from the panel's memberships: the one matching the studio, else the one
    /// matching the header's organization, else the only membership.
    /// </summary>
    private CloudSettingsOrganization? PanelOrganization(CloudSettingsLoader.CloudSettingsHeader identity)
    {
        // Memberships are read from the panel's item list for the participant's document id; an
        // empty or missing list yields no organization.
        var memberships = CloudSettingsLoader.ScopeItem.ReadItems(identity.DocumentId());
        if (memberships is null || memberships.Count == 0)
        {
            return null;
        }

        // The preference order is a membership matching the header's studio id, then one matching
        // its organization id, then a sole membership. Two memberships that match neither give
        // null.
        var membership = memberships.FirstOrDefault(m => m.ItemId() == identity.StudioId())
                         ?? memberships.FirstOrDefault(m => m.ItemId() == identity.OrganizationId())
                         ?? (memberships.Count == 1 ? memberships[0] : null);
        if (membership is null)
        {
            return null;
        }

        // Only a selected membership grants ReadWrite; every other resolved membership is
        // read-only.
        var access = membership.IsSelected() ? CloudSettingsAccess.ReadWrite : CloudSettingsAccess.Read;
        return new CloudSettingsOrganization(membership.ItemId(), membership.Label(), access);
    }

    private static bool PanelFresh(CloudSettingsLoader.CloudSettingsHeader identity)
    {
        var seen = identity.UpdatedAt();
        // A missing UpdatedAt counts as stale, and exactly 60 seconds still counts as fresh
        // because the comparison is less-or-equal.
        return seen is not null && DateTime.UtcNow - seen.Value <= TimeSpan.FromSeconds(PanelFreshnessSeconds);
    }

    /// <summary>
    /// Whether an outbox record exists for this exact address.
    /// </summary>
    private bool PendingUploadExists(
        Guid participantAccountId, CloudSettingsScope scope, Guid? accountId, string key)
    {
        // Scans every document file in the participant's backup folder, so the cost grows with the
        // outbox size; Changes repeats the scan for each returned document.
        foreach (var path in CloudSettingsStorage.ListDocumentFiles(
                     CloudSettingsStorage.GetBackupPath(participantAccountId)))
        {
            var record = CloudSettingsLoader.CloudSettingsDocumentInfo.Read(path);
            if (record is null || record.SchemaName() != ProductKey || record.Scope() != scope)
            {
                continue;
            }

            // A record matches only if its product key, scope, organization id (both null counts
            // as equal) and key all agree; the key comparison ignores case, the product key
            // comparison does not.
            if (!SameGuid(record.ProjectId(), accountId)
                || !string.Equals(record.Name(), key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Two nulls compare equal, a null and a value do not, and two values compare by Guid equality.
    /// </summary>
    private static bool SameGuid(Guid? left, Guid? right) =>
        left.HasValue == right.HasValue && (!left.HasValue || left.Value == right.Value);

    private SpaceTarget? ResolveScope(CloudSettingsLoader.CloudSettingsHeader identity, CloudSettingsScope scope)
    {
        // Without a product key no scope resolves, so Get and Changes report the space as
        // unavailable or not addressable.
        if (string.IsNullOrEmpty(ProductKey))
        {
            return null;
        }

        var bound = CloudSettingsLoader.SettingsLink.ReadLink(identity.DocumentId(), ProductKey);
        if (scope == CloudSettingsScope.Product)
        {
            if (bound is null)
            {
                return null;
            }

            var key = CloudSettingsStorage.GetScopeFolderName(CloudSettingsScope.Product, bound.ProductId(), null);
            return new SpaceTarget(
                CloudSettingsScope.Product,
                bound.ProductId(),
                null,
                CloudSettingsStorage.GetScopedFilePath(identity.DocumentId(), key));
        }

        if (scope == CloudSettingsScope.Studio)
        {
            if (bound is null)
            {
                return null;
            }

            var key = CloudSettingsStorage.GetScopeFolderName(CloudSettingsScope.Studio, bound.StudioId(), null);
            return new SpaceTarget(
                CloudSettingsScope.Studio,
                bound.StudioId(),
                null,
                CloudSettingsStorage.GetScopedFilePath(identity.DocumentId(), key));
        }

        if (scope == CloudSettingsScope.Organization)
        {
            var organization = PanelOrganization(identity);
            // An organization space needs both a resolved organization and a product link, because
            // the bound studio id becomes its parent.
            if (organization is null || bound is null)
            {
                return null;
            }

            var key = CloudSettingsStorage.GetScopeFolderName(
                CloudSettingsScope.Organization, organization.AccountId, bound.StudioId());
            return new SpaceTarget(
                CloudSettingsScope.Organization,
                organization.AccountId,
                bound.StudioId(),
                CloudSettingsStorage.GetScopedFilePath(identity.DocumentId(), key));
        }

        // Unknown scope values resolve to nothing.
        return null;
    }

    /// <summary>
    /// Keeps at most 200 differences and a footprint of 64 KiB (UTF-8 bytes of field and values
    /// plus 40 per item), truncating values at 4096 characters.
    /// </summary>
    private static List<CloudSettingsFieldDifference>? SerializeDifferences(
        IReadOnlyList<CloudSettingsFieldDifference>? differences)
    {
        // Returns null rather than an empty list when there is nothing to keep.
        if (differences is null || differences.Count == 0)
        {
            return null;
        }

        const int maxItems = 200;
        const int maximum = 65536;
        var result = new List<CloudSettingsFieldDifference>();
        var rendered = 0L;
        foreach (var item in differences)
        {
            if (result.Count >= maxItems)
            {
                break;
            }

            var field = item.Field ?? string.Empty;
            // The cost uses the untruncated values: a field "a" with local value "bc" and a null
            // cloud value costs 1 + 2 + 0 + 40 = 43.
            var cost = Encoding.UTF8.GetByteCount(field)
                       + Encoding.UTF8.GetByteCount(item.LocalValue ?? string.Empty)
                       + Encoding.UTF8.GetByteCount(item.CloudValue ?? string.Empty)
                       + 40;
            // The first item is always kept even if it alone exceeds 64 KiB. Later, the loop stops
            // at the first item that would overflow rather than skipping it to try smaller ones.
            if (result.Count > 0 && rendered + cost > maximum)
            {
                break;
            }

            rendered += cost;
            result.Add(new CloudSettingsFieldDifference(
                field,
                Truncate(item.LocalValue),
                Truncate(item.CloudValue)));
        }

        return result;
    }

    private static string? Truncate(string? value)
    {
        // The 4096 limit counts UTF-16 characters, not bytes; shorter values and null are returned
        // unchanged.
        if (value is null || value.Length <= 4096)
        {
            return value;
        }

        return value.Substring(0, 4096);
    }
}
