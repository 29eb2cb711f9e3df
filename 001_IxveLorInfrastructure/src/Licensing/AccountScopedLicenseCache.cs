using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;

namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// A license cache scoped to the signed-in account, so that switching account can never keep
/// serving the PREVIOUS account's cached lease as if it were this account's.
/// <para>
/// Rather than threading an accountId through every cache call site, this is a DECORATOR plus
/// FACTORY:
///  • It owns the current accountId itself — whoever holds a <c>CurrentUserContext</c> calls
///    <see cref="FollowAccountChanges"/> once, and every existing call site transparently picks up
///    the right scope with no signature change.
///  • On every account switch the whole underlying cache is REPLACED with a fresh instance scoped to
///    the new accountId: there is nothing of the old account left to accidentally read.
///  • A no-op switch (same accountId — the common case, since most permission refreshes don't
///    change the signed-in account) does NOT swap the inner cache, so cached state keeps working
///    across routine permission refreshes.
///  • When a followed context changes the account, <c>LicenseCacheInvalidator.ClearAll()</c> is
///    fired as well, so consumers holding their own cache instances recheck too.
/// It deliberately keeps the <see cref="ILicenseCache"/> interface unchanged so no consumer had to
/// change at all.
/// </para></summary>
public sealed class AccountScopedLicenseCache : ILicenseCache
{
    private readonly ILogger _logger;
    private readonly Func<Guid?, ILicenseCache> _innerFactory;
    private ILicenseCache _inner;
    private Guid? _accountId;
    /// <summary>
    /// Every read of _inner and _accountId, and every delegated call, holds this lock. A switch
    /// therefore cannot swap the inner cache in the middle of an operation.
    /// </summary>
    private readonly object _lock = new();

    /// <param name="logger">ILogger — may be <see cref="NullLogger"/>.</param>
    /// <param name="accountId">The account this cache initially represents (usually null until
    /// the server-authenticated identity is known).</param>
    /// <param name="innerFactory">
    /// Builds the backing cache for a given accountId. Defaults to a real
    /// <see cref="SecureLicenseCache"/>. A test supplies a factory returning an
    /// in-memory cache, which lets this class's isolation contract be unit-tested
    /// without the real storage backend.
    /// </param>
    public AccountScopedLicenseCache(
        ILogger logger,
        Guid? accountId = null,
        Func<Guid?, ILicenseCache>? innerFactory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The default factory captures the constructor's logger, so inner caches log to the same
        // sink as this one.
        _innerFactory = innerFactory ?? (id => new SecureLicenseCache(logger, id));
        _accountId = accountId;
        // An inner cache is built eagerly, even for a null account, so _inner is never null.
        _inner = _innerFactory(accountId);
    }

    /// <summary>The accountId the cache is currently scoped to (null = no account).</summary>
    public Guid? CurrentAccountId
    {
        get { lock (_lock) return _accountId; }
    }

    /// <summary>
    /// Switch the cache to a new owner. A same-owner call is a deliberate no-op — the cached lease
    /// and verdict envelope stay hot. A genuine owner change REPLACES the inner cache with a fresh
    /// instance scoped to the new owner, so the old owner's cached rows can never accidentally serve
    /// the new one (and vice versa).
    /// </summary>
    /// <returns>True when the owner actually changed (and the inner cache was replaced).</returns>
    public bool SwitchAccount(Guid? accountId)
    {
        lock (_lock)
        {
            // Nullable equality treats null == null as the same owner, so repeated sign-out calls
            // are no-ops and nothing is rebuilt.
            if (_accountId == accountId)
                return false;

            _accountId = accountId;
            // The old inner cache is simply dropped, and its stored data is not cleared here.
            // Isolation relies on the factory scoping storage by accountId.
            _inner = _innerFactory(accountId);
            _logger.Info("[AccountScopedCache] License cache switched to account: " + (accountId?.ToString() ?? "<none>"));
            return true;
        }
    }

    /// <summary>
    /// Follow a <see cref="CurrentUserContext"/>: whenever its account identity changes
    /// (login / restore may resolve the real accountId asynchronously), switch this cache's
    /// scope to match and clear the process-wide license caches. Call once, shortly after
    /// construction, from the composition root.
    /// </summary>
    /// <returns>
    /// An <see cref="IDisposable"/> that detaches the <c>PermissionsChanged</c> handler.
    /// A caller that opens a fresh cache instance per use must dispose it, or each use
    /// leaves a dead subscriber behind on the shared context.
    /// </returns>
    public IDisposable FollowAccountChanges(CurrentUserContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The handler runs on whatever thread raises PermissionsChanged. Caches are cleared
        // process-wide only when the owner actually changed, so routine refreshes keep them warm.
        EventHandler handler = (_, _) =>
        {
            if (SwitchAccount(context.AccountId))
                LicenseCacheInvalidator.ClearAll();
        };
        context.PermissionsChanged += handler;

        // Apply the context's CURRENT value immediately too (it may already carry a
        // resolved accountId by the time the cache is wired up, e.g. after FromApiLogin).
        SwitchAccount(context.AccountId);
        return new AccountChangeSubscription(context, handler);
    }

    private sealed class AccountChangeSubscription : IDisposable
    {
        private readonly CurrentUserContext _context;
        private readonly EventHandler _handler;
        private bool _disposed;

        public AccountChangeSubscription(CurrentUserContext context, EventHandler handler)
        {
            _context = context;
            _handler = handler;
        }

        public void Dispose()
        {
            // The flag makes Dispose idempotent, so a second call does not try to unsubscribe the
            // handler again.
            if (_disposed) return;
            _disposed = true;
            _context.PermissionsChanged -= _handler;
        }
    }

    // ---- ILicenseCache: pure delegation (scoped to _accountId by virtue of _inner) ----

    public void CacheLease(CachedLeaseInfo leaseInfo)
    {
        lock (_lock) _inner.CacheLease(leaseInfo);
    }

    public void SaveVerdictEnvelope(SignedVerdictEnvelope envelope)
    {
        lock (_lock) _inner.SaveVerdictEnvelope(envelope);
    }

    public SignedVerdictEnvelope? GetVerdictEnvelope(string productKey)
    {
        lock (_lock) return _inner.GetVerdictEnvelope(productKey);
    }

    public CachedLeaseInfo? GetCachedLease(Guid licenseId)
    {
        lock (_lock) return _inner.GetCachedLease(licenseId);
    }

    public CachedLeaseInfo? GetCachedLeaseByProductKey(string productKey)
    {
        lock (_lock) return _inner.GetCachedLeaseByProductKey(productKey);
    }

    /// <summary>Looked up only under the current owner's inner cache.</summary>
    public CachedLeaseInfo? GetLeaseRecordIncludingRefusal(string productKey)
    {
        lock (_lock) return _inner.GetLeaseRecordIncludingRefusal(productKey);
    }

    public IEnumerable<CachedLeaseInfo> GetAllCachedLeases()
    {
        // The result is materialized while the lock is held. A lazy sequence would otherwise be
        // enumerated after the lock is released, possibly after a switch.
        lock (_lock) return _inner.GetAllCachedLeases().ToList();
    }

    public void RemoveCachedLease(Guid licenseId)
    {
        lock (_lock) _inner.RemoveCachedLease(licenseId);
    }

    public bool IsLeaseValid(Guid licenseId)
    {
        lock (_lock) return _inner.IsLeaseValid(licenseId);
    }

    /// <summary>
    /// Delegates to the inner cache, which computes the remaining days.
    /// </summary>
    public int? GetDaysRemaining(Guid licenseId)
    {
        lock (_lock) return _inner.GetDaysRemaining(licenseId);
    }

    /// <summary>
    /// The per-account <c>_inner</c> already scopes the answer, so this is plain delegation.
    /// </summary>
    public int GetActiveLicenseCount()
    {
        lock (_lock) return _inner.GetActiveLicenseCount();
    }

    public void InvalidateByProductKey(string productKey)
    {
        lock (_lock) _inner.InvalidateByProductKey(productKey);
    }

    public void InvalidateByProductId(Guid productId)
    {
        lock (_lock) _inner.InvalidateByProductId(productId);
    }

    public void ClearCache()
    {
        lock (_lock) _inner.ClearCache();
    }
}
