namespace IxveLor.Infrastructure.Licensing;

/// <summary>One licence usable on this computer without the server, and until when.</summary>
public sealed record OfflineModeStatus(Guid LicenseId, string ProductName, DateTime? ExpiresAt);

/// <summary>
/// Offline work: a verdict the server signed as valid may be served without the server until the signed
/// cacheValidUntil, and never from a clock turned back. Nothing else opens an offline window.
/// </summary>
public sealed class OfflineModeService
{
    private readonly ILicenseCache _cache;
    private readonly TimeManipulationGuard? _clockGuard;
    private readonly Func<DateTime> _utcNow;

    public OfflineModeService(ILicenseCache cache, TimeManipulationGuard? clockGuard = null, Func<DateTime>? utcNow = null)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _clockGuard = clockGuard;
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
    }

    /// <summary>The cached lease of the product when it may be served offline now; otherwise null.</summary>
    public CachedLeaseInfo? GetOfflineLease(string productKey)
    {
        CachedLeaseInfo? lease = _cache.GetCachedLeaseByProductKey(productKey);
        return lease != null && IsOfflineUsable(lease, _utcNow()) && _clockGuard?.IsClockRolledBack() != true ? lease : null;
    }

    public List<OfflineModeStatus> GetAllActiveOfflineLicenses()
    {
        DateTime now = _utcNow();
        if (_clockGuard?.IsClockRolledBack() == true)
        {
            return new List<OfflineModeStatus>();
        }

        return _cache.GetAllCachedLeases()
            .Where(l => IsOfflineUsable(l, now))
            .Select(l => new OfflineModeStatus(l.LicenseId, l.ProductName ?? string.Empty, l.OfflineModeExpiresAt))
            .ToList();
    }

    private static bool IsOfflineUsable(CachedLeaseInfo lease, DateTime nowUtc) =>
        lease.IsUsableAt(nowUtc) && lease.OfflineModeExpiresAt is { } until && nowUtc <= until;
}
