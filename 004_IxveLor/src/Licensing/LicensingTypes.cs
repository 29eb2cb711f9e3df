/*
 * Declares internal cache codes, the state enums used by the licensing code, and the contract for
 * a per-product license cache store keyed by a product key string.
 */
namespace Licensing;

internal static class CacheCodes
{
    internal const int PrimaryCode = 100;
    internal const int SecondaryCode = 101;
}

internal enum CacheEntryState
{
    None, Loaded, Pending, Expired, Broken
}

internal enum SyncState
{
    Idle, Starting, Running, Pausing, Paused, Resuming,
    /// <summary>
    /// Implicit numbering would already give Stopped the value 6, one past Resuming (5), so this
    /// pins the number rather than skipping one.
    /// </summary>
    Stopped = 6
}

/// <summary>
/// A member without an explicit value takes the previous value plus one, so Delete is 11, Share 21,
/// Sign 41, Lock 51, Unlock 52, Restore 61 and Auditor 82.
/// </summary>
internal enum MemberVisibility
{
    Default, Restricted, Read, ReadWrite, Write,
    Admin = 10, Delete, Export = 12,
    Import = 20, Share,
    Print = 30,
    Audit = 40, Sign, Verify = 50, Lock, Unlock, Open = 54,

    /// <summary>
    /// IsPublic implicitly takes 55 and Close 56, so deleting IsPublic would renumber Close.
    /// </summary>
    [System.Obsolete("IsPublic удалён в v3. Код без SDK-обёртки доступен всем по определению.")] IsPublic,
    Close,
    Archive = 60, Restore, Rename = 62, Move, Copy = 64, Publish, Unpublish = 66,
    Owner = 80, Guest = 81, Auditor, Service = 99,
    External = 100, Internal = 101,

    /// <summary>
    /// Shutdown requests: releasing a seat carries the fields of Rename (62), deactivating a
    /// plug-in instance those of the presence unregister code (81).
    /// </summary>
    ReleaseSession = Rename, DeactivateSession = Guest
}

internal enum ResultKind
{
    Ok, Partial, Missing, Grace
}

internal interface ILicenseCacheStore
{
    void StoreLicense(string productKey, IxveLor.SDK.Internal.SignedLicenseCache cache);
    IxveLor.SDK.Internal.SignedLicenseCache LoadLicense(string productKey);
    bool Validate(IxveLor.SDK.Internal.SignedLicenseCache cache);
    /// <summary>
    /// This overload takes the raw parts instead of a SignedLicenseCache, with a nullable expiry.
    /// </summary>
    void SaveLicense(string productKey, string payload, System.DateTime signedAt, System.DateTime? validUntil, long keyVersion);
    void Evict(string productKey);
    void Refresh(string productKey);
    void ClearAll();
}
