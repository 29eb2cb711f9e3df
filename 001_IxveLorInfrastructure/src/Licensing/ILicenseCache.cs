namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// The panel's store of the licence verdicts the server signed, per product key and licence: the lease the SDK is
/// served from and the signed envelope it came in. Nothing in the cache makes a licence valid by itself; a lease
/// is valid only while the server's signed payload says so and its term has not run out.
/// </summary>
public interface ILicenseCache
{
    void CacheLease(CachedLeaseInfo leaseInfo);

    void SaveVerdictEnvelope(SignedVerdictEnvelope envelope);

    SignedVerdictEnvelope? GetVerdictEnvelope(string productKey);

    /// <summary>The lease of a licence, refusals left out.</summary>
    CachedLeaseInfo? GetCachedLease(Guid licenseId);

    /// <summary>The lease of a product key, refusals left out.</summary>
    CachedLeaseInfo? GetCachedLeaseByProductKey(string productKey);

    /// <summary>The last record of a product key, a cached refusal included.</summary>
    CachedLeaseInfo? GetLeaseRecordIncludingRefusal(string productKey);

    IEnumerable<CachedLeaseInfo> GetAllCachedLeases();

    void RemoveCachedLease(Guid licenseId);

    bool IsLeaseValid(Guid licenseId);

    int? GetDaysRemaining(Guid licenseId);

    int GetActiveLicenseCount();

    void InvalidateByProductKey(string productKey);

    void InvalidateByProductId(Guid productId);

    void ClearCache();
}
