/*
 * Maps license keys to file caches, one per normalized directory, with a default cache for keys
 * that were never registered. Store, save and load go to the key's own cache. The first load of a
 * key after a directory is added also reads every other known cache. If one of them holds a
 * license with a later parsed date, that copy is written into the key's cache and, once the
 * read-back signature matches, evicted everywhere else. Evict and Refresh act on all caches and
 * mark the key so later loads skip this reconciliation. stateLock guards the maps and sets, ioLock
 * serializes file work, and when both are held ioLock is taken first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Strings;
using IxveLor.SDK;
using IxveLor.SDK.Internal;
using Licensing;

namespace LicenseCaching;

/// <summary>
/// Routes license cache access to per-directory file caches and reconciles a license
/// with the newest copy found in the other known directories.
/// </summary>
internal sealed class LicenseCacheManager : ILicenseCacheStore
{
    private readonly ILicenseLogger? logger;
    /// <summary>
    /// One fingerprint instance, passed to every LicenseFileCache this manager creates.
    /// </summary>
    private readonly HardwareFingerprint hardwareFingerprint;
    /// <summary>
    /// Created lazily by GetOrCreateCache(null) and then also listed in cachesByDirectory under its
    /// normalized directory.
    /// </summary>
    private LicenseFileCache? defaultCache;
    private readonly object stateLock = new object();
    private readonly object ioLock = new object();
    /// <summary>
    /// Keys evicted or refreshed through this manager; LoadLicense never reconciles these keys
    /// again for the life of this instance.
    /// </summary>
    private readonly HashSet<string> evictedKeys = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Keys already reconciled; cleared when a new directory is registered, so the next load of
    /// each key also checks the new cache.
    /// </summary>
    private readonly HashSet<string> reconciledKeys = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by full path with trailing separators trimmed, compared case-insensitively, so
    /// different spellings of one directory share one cache.
    /// </summary>
    private readonly Dictionary<string, LicenseFileCache> cachesByDirectory = new Dictionary<string, LicenseFileCache>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Explicit key-to-cache routes; a key absent here falls back to the default cache.
    /// </summary>
    private readonly Dictionary<string, LicenseFileCache> cachesByKey = new Dictionary<string, LicenseFileCache>(StringComparer.Ordinal);

    public LicenseCacheManager(ILicenseLogger? logger = null)
    {
        this.logger = logger;
        hardwareFingerprint = new HardwareFingerprint(logger);
    }

    public void RegisterDirectory(string licenseKey, string customDirectory)
    {
        // An empty key is ignored, so it keeps routing to the default cache.
        if (string.IsNullOrEmpty(licenseKey))
        {
            return;
        }

        lock (stateLock)
        {
            // Comparing the count before and after shows whether GetOrCreateCache added a
            // directory; only then are earlier reconciliation results discarded.
            int directoryCount = cachesByDirectory.Count;
            cachesByKey[licenseKey] = GetOrCreateCache(customDirectory);
            if (cachesByDirectory.Count != directoryCount)
            {
                reconciledKeys.Clear();
            }
        }
    }

    public void StoreLicense(string licenseKey, SignedLicenseCache license)
    {
        LicenseFileCache cache = GetCacheForKey(licenseKey);
        lock (ioLock)
        {
            cache.StoreLicense(licenseKey, license);
        }
    }

    public SignedLicenseCache? LoadLicense(string licenseKey)
    {
        if (string.IsNullOrEmpty(licenseKey))
        {
            return null;
        }

        LicenseFileCache cache = GetCacheForKey(licenseKey);
        lock (ioLock)
        {
            // The key's own copy is read first, so it can be returned unchanged when
            // reconciliation is skipped.
            SignedLicenseCache? stored = cache.LoadLicense(licenseKey);
            lock (stateLock)
            {
                // HashSet.Add returns false for a key already present, so this one check both
                // records the key as reconciled and skips keys already handled or evicted.
                if (evictedKeys.Contains(licenseKey) || !reconciledKeys.Add(licenseKey))
                {
                    return stored;
                }
            }

            SignedLicenseCache? best = stored;
            DateTime? bestDate = GetLicenseDate(stored);
            bool foundNewer = false;
            LicenseFileCache[] otherCaches = GetOtherCaches(cache);

            foreach (LicenseFileCache other in otherCaches)
            {
                SignedLicenseCache? candidate = other.ReadCache(licenseKey);
                if (candidate != null)
                {
                    DateTime? candidateDate = GetLicenseDate(candidate);
                    // A candidate wins if nothing is held yet, or if it has a date and the current
                    // best has none or an earlier one; an undated candidate never replaces a held
                    // license. Example: stored dated day 10, others dated day 12 and undated, so
                    // the day 12 copy wins and foundNewer becomes true.
                    if (best == null || candidateDate.HasValue && (!bestDate.HasValue || candidateDate.Value > bestDate.Value))
                    {
                        best = candidate;
                        bestDate = candidateDate;
                        foundNewer = true;
                    }
                }
            }

            // Also covers every cache being empty, which returns null.
            if (!foundNewer)
            {
                return stored;
            }

            IxveLorLicense.WriteDiagnostic(StringCache.GetRecoveredCachePrefix() + MaskKey(licenseKey)
                + StringCache.GetRecoveredCacheDirectorySeparator() + cache.CacheDirectory);
            // best is non-null here because foundNewer is set only when a non-null candidate is
            // chosen.
            cache.StoreLicense(licenseKey, best!);

            // Copies elsewhere are evicted only if the write reads back with the same signature,
            // so a failed write leaves them in place.
            SignedLicenseCache? written = cache.ReadCache(licenseKey);
            if (written != null && string.Equals(written.Signature, best!.Signature, StringComparison.Ordinal))
            {
                foreach (LicenseFileCache other in otherCaches)
                {
                    other.Evict(licenseKey);
                }
            }

            return best;
        }
    }

    /// <summary>
    /// A null license gives null, which the comparison above treats as older than any dated
    /// license.
    /// </summary>
    private static DateTime? GetLicenseDate(SignedLicenseCache? license)
    {
        if (license != null)
        {
            return OfflineLicenseValidator.ParseLicenseDate(license.Payload);
        }

        return null;
    }

    public bool Validate(SignedLicenseCache license)
    {
        return LicenseFileCache.IsValid2(license);
    }

    public void SaveLicense(string licenseKey, string payload, DateTime signedAt, DateTime? validUntil, long version)
    {
        GetCacheForKey(licenseKey).SaveLicense(licenseKey, payload, signedAt, validUntil, version);
    }

    /// <summary>
    /// GetAllCaches runs before ioLock is taken and puts the key's own cache first, followed by all
    /// others including the default.
    /// </summary>
    public void Evict(string licenseKey)
    {
        LicenseFileCache[] caches = GetAllCaches(licenseKey);
        lock (ioLock)
        {
            foreach (LicenseFileCache cache in caches)
            {
                cache.Evict(licenseKey);
            }

            MarkEvicted(licenseKey);
        }
    }

    public void Refresh(string licenseKey)
    {
        LicenseFileCache[] caches = GetAllCaches(licenseKey);
        lock (ioLock)
        {
            foreach (LicenseFileCache cache in caches)
            {
                cache.Refresh(licenseKey);
            }

            // Refresh also marks the key evicted, so later loads return only the key's own cache
            // content.
            MarkEvicted(licenseKey);
        }
    }

    private void MarkEvicted(string licenseKey)
    {
        if (string.IsNullOrEmpty(licenseKey))
        {
            return;
        }

        lock (stateLock)
        {
            evictedKeys.Add(licenseKey);
        }
    }

    public void ClearAll()
    {
        hardwareFingerprint.GetFingerprintSummary();
    }

    /// <summary>
    /// Unregistered or empty keys get the default cache, which is created on first use.
    /// </summary>
    private LicenseFileCache GetCacheForKey(string licenseKey)
    {
        lock (stateLock)
        {
            if (!string.IsNullOrEmpty(licenseKey) && cachesByKey.TryGetValue(licenseKey, out LicenseFileCache? cache))
            {
                return cache;
            }

            return GetOrCreateCache(null);
        }
    }

    private LicenseFileCache[] GetOtherCaches(LicenseFileCache excluded)
    {
        lock (stateLock)
        {
            var others = new List<LicenseFileCache>();
            LicenseFileCache fallback = GetOrCreateCache(null);
            foreach (LicenseFileCache cache in cachesByDirectory.Values)
            {
                if (!ReferenceEquals(cache, excluded))
                {
                    others.Add(cache);
                }
            }

            // The default cache is normally already among the map's values; the Contains check
            // keeps it from appearing twice.
            if (!ReferenceEquals(fallback, excluded) && !others.Contains(fallback))
            {
                others.Add(fallback);
            }

            return others.ToArray();
        }
    }

    private LicenseFileCache[] GetAllCaches(string licenseKey)
    {
        LicenseFileCache primary = GetCacheForKey(licenseKey);
        LicenseFileCache[] others = GetOtherCaches(primary);
        // Example: the key's cache plus two others gives a three-element array with the key's
        // cache at index 0.
        var all = new LicenseFileCache[others.Length + 1];
        all[0] = primary;
        Array.Copy(others, 0, all, 1, others.Length);
        return all;
    }

    /// <summary>
    /// Callers must hold stateLock, since the maps and defaultCache have no other guard.
    /// </summary>
    private LicenseFileCache GetOrCreateCache(string? customDirectory)
    {
        if (customDirectory == null)
        {
            if (defaultCache == null)
            {
                defaultCache = new LicenseFileCache(null, logger, hardwareFingerprint);
                // Normalizing the default cache's own directory lets a later custom directory with
                // the same path resolve to this same instance.
                cachesByDirectory[NormalizeDirectory(defaultCache.CacheDirectory)] = defaultCache;
            }

            return defaultCache;
        }

        string normalized = NormalizeDirectory(customDirectory);
        if (!cachesByDirectory.TryGetValue(normalized, out LicenseFileCache? cache))
        {
            // The cache receives the path as given; normalization only affects the lookup key.
            cache = new LicenseFileCache(customDirectory, logger, hardwareFingerprint);
            cachesByDirectory[normalized] = cache;
        }

        return cache;
    }

    private static string NormalizeDirectory(string directory)
    {
        try
        {
            // Relative paths resolve against the current directory and a trailing slash or
            // backslash is trimmed; if GetFullPath throws, the raw string becomes the key.
            return Path.GetFullPath(directory).TrimEnd('\\', '/');
        }
        catch (Exception)
        {
            return directory;
        }
    }

    /// <summary>
    /// Keys longer than eight characters keep their first five and last four characters around a
    /// separator, so a 20-character key shows characters 1–5 and 17–20; shorter keys become a fixed
    /// placeholder.
    /// </summary>
    private static string MaskKey(string licenseKey)
    {
        if (licenseKey.Length > 8)
        {
            return licenseKey.Substring(0, 5) + StringCache.GetString268() + licenseKey.Substring(licenseKey.Length - 4);
        }

        return StringCache.GetMaskedKeyPlaceholder();
    }
}
