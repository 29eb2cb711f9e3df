using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// The leases this computer holds. After a seat moves, the lease cached before the move no longer holds, so the
/// next licence check for that licence goes to the server.
/// </summary>
public sealed class LicenseLeaseService
{
    private readonly ILicenseCache _cache;

    public LicenseLeaseService(ILicenseCache cache)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <summary>Drops the cached lease of the licence whose seat moved to the machine.</summary>
    public void RememberTransferredSeat(Guid licenseId, Guid machineId)
    {
        _cache.RemoveCachedLease(licenseId);
        IpcDiagLog.Write($"LicenseLeaseService: seat of {licenseId} moved to machine {machineId}; cached lease dropped");
    }
}
