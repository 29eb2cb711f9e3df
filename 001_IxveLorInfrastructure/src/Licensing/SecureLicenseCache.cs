/*
 * Leases and envelopes live in two dictionaries keyed by product key, ignoring case, guarded by
 * one lock. A refusal is kept among the leases and filtered out by the lookups that exclude
 * refusals. The file is read once in the constructor, and every change rewrites it whole from both
 * dictionaries, so memory is the working copy and the file only follows it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// The licence cache of one account: held in memory and, on Windows, kept in a file under the cache folder
/// encrypted for the current Windows user (DPAPI), so another user of the machine cannot read or plant a verdict.
/// Elsewhere it stays in memory only. A file that cannot be read or decrypted is dropped, never trusted.
/// </summary>
public sealed class SecureLicenseCache : ILicenseCache
{
    /// <summary>
    /// The same entropy goes to Protect and Unprotect; a blob protected with other entropy fails in
    /// Load with CryptographicException, and the cache starts empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IxveLor.LicenseCache.v1");

    private readonly ILogger _logger;
    private readonly string _filePath;
    private readonly object _sync = new();
    private readonly Dictionary<string, CachedLeaseInfo> _leases = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SignedVerdictEnvelope> _envelopes = new(StringComparer.OrdinalIgnoreCase);

    public SecureLicenseCache(ILogger logger, Guid? accountId = null)
        : this(logger, accountId, Path.Combine(SharedPaths.CacheDirectoryPath, "licenses"))
    {
    }

    internal SecureLicenseCache(ILogger logger, Guid? accountId, string directory)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // One file per account: the id in "N" format (32 hex digits, no hyphens), or "none"
        // without an account, so each account reads its own file.
        _filePath = Path.Combine(directory, (accountId?.ToString("N") ?? "none") + ".dat");
        // Runs once; later changes to the file made elsewhere are not read back.
        Load();
    }

    public void CacheLease(CachedLeaseInfo leaseInfo)
    {
        ArgumentNullException.ThrowIfNull(leaseInfo);
        if (string.IsNullOrWhiteSpace(leaseInfo.ProductKey))
        {
            throw new ArgumentException("A lease is cached under its product key.", nameof(leaseInfo));
        }

        lock (_sync)
        {
            // A stamp the caller set (FromEnvelope sets one) is kept and only a missing one is
            // filled; the record replaces any earlier one of the same key, lease or refusal.
            leaseInfo.CachedAt ??= DateTime.UtcNow;
            _leases[leaseInfo.ProductKey] = leaseInfo;
            // Saving inside the lock keeps writes from two threads from interleaving on the file.
            Save();
        }
    }

    public void SaveVerdictEnvelope(SignedVerdictEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // A half envelope is no verdict; keeping it would only hide the last whole one.
        if (!envelope.IsUsable || string.IsNullOrWhiteSpace(envelope.ProductKey))
        {
            return;
        }

        lock (_sync)
        {
            _envelopes[envelope.ProductKey] = envelope;
            Save();
        }
    }

    public SignedVerdictEnvelope? GetVerdictEnvelope(string productKey)
    {
        // A null key returns null before TryGetValue, which would throw on it.
        lock (_sync) return productKey != null && _envelopes.TryGetValue(productKey, out var e) ? e : null;
    }

    public CachedLeaseInfo? GetCachedLease(Guid licenseId)
    {
        // Searches every product key for the first record of the licence that is not a refusal.
        lock (_sync) return _leases.Values.FirstOrDefault(l => l.LicenseId == licenseId && l.FromRefusal != true);
    }

    public CachedLeaseInfo? GetCachedLeaseByProductKey(string productKey)
    {
        CachedLeaseInfo? record = GetLeaseRecordIncludingRefusal(productKey);
        return record?.FromRefusal == true ? null : record;
    }

    public CachedLeaseInfo? GetLeaseRecordIncludingRefusal(string productKey)
    {
        lock (_sync) return productKey != null && _leases.TryGetValue(productKey, out var l) ? l : null;
    }

    public IEnumerable<CachedLeaseInfo> GetAllCachedLeases()
    {
        // A copy taken under the lock, so callers can enumerate it while other threads change the
        // cache; refusal records are included.
        lock (_sync) return _leases.Values.ToList();
    }

    public void RemoveCachedLease(Guid licenseId)
    {
        lock (_sync)
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws; the envelope under the same key goes too, and Save runs even when nothing
            // matched.
            foreach (string key in _leases.Where(p => p.Value.LicenseId == licenseId).Select(p => p.Key).ToList())
            {
                _leases.Remove(key);
                _envelopes.Remove(key);
            }

            Save();
        }
    }

    public bool IsLeaseValid(Guid licenseId) => GetCachedLease(licenseId)?.IsUsableAt(DateTime.UtcNow) == true;

    public int? GetDaysRemaining(Guid licenseId)
    {
        DateTime? expires = GetCachedLease(licenseId)?.LeaseExpiresAt;
        // Part days round up and past dates give 0: 36 hours left is 1.5 days, ceiling 2; 12 hours
        // past is -0.5, ceiling 0.
        return expires is null ? null : Math.Max(0, (int)Math.Ceiling((expires.Value - DateTime.UtcNow).TotalDays));
    }

    public int GetActiveLicenseCount()
    {
        DateTime now = DateTime.UtcNow;
        // IsUsableAt already rejects refusals, unsigned records and lapsed terms.
        lock (_sync) return _leases.Values.Count(l => l.IsUsableAt(now));
    }

    public void InvalidateByProductKey(string productKey)
    {
        if (string.IsNullOrWhiteSpace(productKey)) return;
        lock (_sync)
        {
            _leases.Remove(productKey);
            _envelopes.Remove(productKey);
            Save();
        }
    }

    public void InvalidateByProductId(Guid productId)
    {
        lock (_sync)
        {
            // Both maps are searched because a key's lease and envelope are stored apart; a key
            // found in both appears twice, and the second Remove finds nothing.
            var keys = _leases.Where(p => p.Value.ProductId == productId).Select(p => p.Key)
                .Concat(_envelopes.Where(p => p.Value.ProductId == productId).Select(p => p.Key))
                .ToList();
            foreach (string key in keys)
            {
                _leases.Remove(key);
                _envelopes.Remove(key);
            }

            Save();
        }
    }

    public void ClearCache()
    {
        lock (_sync)
        {
            _leases.Clear();
            _envelopes.Clear();
            Save();
        }
    }

    private sealed class Stored
    {
        public List<CachedLeaseInfo> Leases { get; set; } = new();
        public List<SignedVerdictEnvelope> Envelopes { get; set; } = new();
    }

    private void Load()
    {
        // Off Windows nothing was ever written, so there is nothing to read.
        if (!OperatingSystem.IsWindows() || !File.Exists(_filePath))
        {
            return;
        }

        try
        {
            // With CurrentUser scope, another user's file fails to decrypt; JSON is parsed only
            // after decryption succeeds.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), Entropy, DataProtectionScope.CurrentUser);
            Stored? stored = JsonSerializer.Deserialize<Stored>(plain);
            foreach (CachedLeaseInfo lease in stored?.Leases ?? new())
            {
                // A record without a product key has no slot and is dropped; envelopes must also
                // be usable, the rule SaveVerdictEnvelope keeps.
                if (!string.IsNullOrWhiteSpace(lease.ProductKey)) _leases[lease.ProductKey] = lease;
            }

            foreach (SignedVerdictEnvelope envelope in stored?.Envelopes ?? new())
            {
                if (envelope.IsUsable && !string.IsNullOrWhiteSpace(envelope.ProductKey)) _envelopes[envelope.ProductKey] = envelope;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Exceptions of any other type propagate out of the constructor.
            _logger.Warning("[LicenseCache] Stored cache unreadable, starting empty", ex);
        }
    }

    /// <summary>Called under the lock.</summary>
    private void Save()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // The Stored wrapper has the shape Load reads back.
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new Stored { Leases = _leases.Values.ToList(), Envelopes = _envelopes.Values.ToList() });
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            string temporary = _filePath + ".tmp";
            // The write goes to a .tmp file that is then moved over the old one, so a failed write
            // leaves the previous file in place.
            File.WriteAllBytes(temporary, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            File.Move(temporary, _filePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // A failed save is only logged; memory keeps the change, and the next successful save
            // writes it.
            _logger.Warning("[LicenseCache] Could not store the cache", ex);
        }
    }
}
