namespace IxveLor.Infrastructure.Plugin;

/// <summary>
/// In-process relay between the AutoCAD plug-in and the SDK loaded in the same process: the SDK hands
/// over its cache-version callback by reflection (<see cref="CheckAndUpdateCacheVersion"/>), the plug-in
/// passes on the cache version of each heartbeat reply of the user panel (<see cref="TryInvalidateCache"/>).
/// </summary>
public static class SdkCacheInvalidator
{
    private static readonly object Sync = new();
    private static long _knownVersion;

    /// <summary>The SDK's callback; it compares the version with its own and clears its cache when they differ.</summary>
    public static Action<long>? CheckAndUpdateCacheVersion { get; set; }

    /// <summary>
    /// Passes a changed cache version on to the SDK. A version the panel cannot refresh licences for yet is
    /// not taken, so it is passed on by a later heartbeat. True only when the SDK's callback was called.
    /// </summary>
    public static bool TryInvalidateCache(long newVersion, bool canRefreshLicenses)
    {
        Action<long>? callback;
        lock (Sync)
        {
            if (newVersion == _knownVersion || !canRefreshLicenses) return false;
            _knownVersion = newVersion;
            callback = CheckAndUpdateCacheVersion;
        }

        if (callback == null) return false;
        callback(newVersion);
        return true;
    }
}
