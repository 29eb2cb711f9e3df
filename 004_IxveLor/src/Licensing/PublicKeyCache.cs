/*
 * Holds RSA public keys in slots keyed by an integer version, persists them to a JSON file and
 * verifies SHA-256 signatures against them. The constructor seeds the thumbprint allow-list from
 * the built-in thumbprints, then reloads the file, then imports the built-in keys. In that order,
 * stored entries are filtered, and a built-in key replaces a stored key in the same slot.
 * ImportPublicKey and RemoveKeysBelow change slots under syncRoot and rewrite the file through
 * SaveCache, which merges with what is already on disk. Verification tries every slot from highest
 * to lowest and reports the outcome as a SyncState value.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Json;
using App.Strings;
using IxveLor.Contracts.Licensing;
using IxveLor.SDK;
using IxveLor.SDK.Internal;

#nullable enable

namespace Licensing;

/// <summary>
/// 缓存和管理服务端公钥 (RSA)
/// </summary>
/// <remarks>
/// 公钥以 PEM 的 SHA-256 指纹为身份：若指纹在 TrustedCentralSigningKeys 中有版本映射，则以该版本作为槽位，
/// 远程提供的版本号只在没有映射时使用。
/// </remarks>
internal sealed class PublicKeyCache : IDisposable
{
    private readonly ILicenseLogger? logger;
    private readonly object syncRoot = new();
    /// <summary>
    /// Maps each slot version to its RSA provider. A provider is disposed when ImportPublicKey
    /// replaces its slot, when RemoveKeysBelow drops it, or when Dispose runs.
    /// </summary>
    private readonly Dictionary<int, RSA> providers = new();
    /// <summary>version → 公钥指纹 映射。</summary>
    private readonly Dictionary<int, string> thumbprints = new();
    /// <summary>
    /// Holds the highest slot version registered so far. It starts at 0 and never decreases, even
    /// after RemoveKeysBelow. TryVerifySignature passes it as the requested version.
    /// </summary>
    private int activeVersion;
    private bool disposed;
    /// <summary>
    /// When non-null, this replaces the computed storage directory entirely, so the cache file is
    /// read and written there.
    /// </summary>
    private readonly string? storageOverride;

    private const string CacheFileName = "public_keys_cache.json";

    /// <summary>指纹白名单（只允许这些 thumbprint 被缓存）。为空时接受任何 pem。</summary>
    private readonly HashSet<string> trustedThumbprints = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>version → thumbprint 映射，用于选择签名填充方式。</summary>
    private readonly Dictionary<int, string> keyThumbprints = new();

    /// <summary>
    /// Seeded into the allow-list by the constructor and looked up in TrustedCentralSigningKeys by
    /// LoadTrustedKeys.
    /// </summary>
    private static readonly string[] BuiltInThumbprints = new string[] { StringCache.GetString365(), StringCache.GetString366() };

    /// <summary>
    /// Padding is chosen per slot. The slot's thumbprint is mapped back to a version through
    /// TrustedCentralSigningKeys, and that version decides PSS or PKCS#1. If the slot has no
    /// thumbprint or there is no mapping, version 1 is used. Example: slot 4 holding a key whose
    /// thumbprint maps to 2 is checked with UsesPss(2).
    /// </summary>
    private RSASignaturePadding GetPadding(int version) => TrustedCentralSigningKeys.UsesPss(keyThumbprints.TryGetValue(version, out string? val) ? TrustedCentralSigningKeys.VersionOf(val).GetValueOrDefault(1) : 1) ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
    private static RSA CreateRsa() => RSA.Create();
    /// <summary>
    /// The override wins; otherwise the path is two fixed segments below the resolved data
    /// directory. It is resolved again on every load and save.
    /// </summary>
    private string GetStorageDirectory() => storageOverride ?? Path.Combine(DataPaths.ResolveDataDirectory(), StringCache.GetString322(), StringCache.GetString323());

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <remarks>内部重载的 <c>storageOverride</c> 可指定公钥持久化目录。</remarks>
    public PublicKeyCache(ILicenseLogger? logger = null) : this(logger, null) { }

    internal PublicKeyCache(ILicenseLogger? logger, string? storageOverride)
    {
        this.logger = logger;
        this.storageOverride = storageOverride;
        // The allow-list must be seeded before LoadFromStorage, because that load discards stored
        // keys whose thumbprint is not on it.
        foreach (string thumbprint in BuiltInThumbprints)
        {
            trustedThumbprints.Add(thumbprint);
        }

        // Loading storage first lets LoadTrustedKeys overwrite and dispose any stored provider in
        // a built-in key's slot. Each built-in import also rewrites the cache file.
        LoadFromStorage();
        LoadTrustedKeys();
    }

    /// <summary>
    /// 获取当前版本
    /// </summary>
    public int CurrentVersion() => activeVersion;

    /// <summary>当前版本对应的公钥指纹。</summary>
    public string? CurrentPem => thumbprints.TryGetValue(activeVersion, out string? val) ? val : null;

    /// <summary>
    /// 检查是否已加载公钥
    /// </summary>
    public bool HasKeys() => providers.Count > 0;

    /// <summary>
    /// 获取缓存的公钥数量
    /// </summary>
    public int KeyCount() => providers.Count;

    /// <summary>
    /// 把公钥指纹加入白名单。
    /// </summary>
    public void AddTrustedThumbprint(string thumbprint)
    {
        // Null or empty values are ignored. The set compares case-insensitively, so upper-case hex
        // matches the lower-case form ComputeThumbprint produces.
        if (!string.IsNullOrEmpty(thumbprint))
        {
            trustedThumbprints.Add(thumbprint);
        }
    }

    /// <summary>
    /// 设置签名公钥 (PEM格式)。
    /// </summary>
    /// <remarks>指纹在 TrustedCentralSigningKeys 中有版本映射时使用该版本，否则使用 <paramref name="versionHint"/>。</remarks>
    public void ImportPublicKey(string pemPublicKey, int versionHint, string? thumbprint = null)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(pemPublicKey))
        {
            throw new ArgumentNullException(StringCache.GetString324());
        }

        // Normalizing before hashing gives the same key text one thumbprint whatever its line
        // endings.
        pemPublicKey = NormalizePem(pemPublicKey);

        string effectiveThumb = ComputeThumbprint(pemPublicKey);
        // The check runs before the lock is taken, so a rejected key leaves every slot and the
        // file untouched.
        if (trustedThumbprints.Count > 0 && !trustedThumbprints.Contains(effectiveThumb))
        {
            logger?.Warning(StringCache.GetString325());
            throw new InvalidOperationException(StringCache.GetString326());
        }

        // 指纹在白名单中有版本映射时以其为准，versionHint 仅在无映射时使用。
        int storageVersion = TrustedCentralSigningKeys.VersionOf(effectiveThumb) ?? versionHint;

        lock (syncRoot)
        {
            try
            {
                RSA provider = CreateRsa();
                provider.ImportFromPem(pemPublicKey.AsSpan());

                // Replacing a slot disposes the old provider. Example: versionHint 7 for a key
                // whose thumbprint maps to 2 lands in slot 2 and replaces what slot 2 held.
                if (providers.TryGetValue(storageVersion, out RSA? prevProvider))
                {
                    prevProvider.Dispose();
                }
                providers[storageVersion] = provider;
                keyThumbprints[storageVersion] = effectiveThumb;
                thumbprints[storageVersion] = effectiveThumb;

                // A lower slot can be filled without changing which version is active.
                if (storageVersion > activeVersion)
                {
                    activeVersion = storageVersion;
                }

                // SaveCache takes syncRoot again. Monitor locks are re-entrant for the same
                // thread, so this call does not deadlock.
                SaveCache();

                logger?.Debug($"{StringCache.GetString327()}{storageVersion}{StringCache.GetString328()}{versionHint}{StringCache.GetString329()}{effectiveThumb[..16]}{StringCache.GetString19()}");
            }
            catch (Exception ex)
            {
                // Any failure inside the lock, an unparsable PEM included, is logged and rethrown
                // as InvalidOperationException wrapping the original. SaveCache catches and logs
                // its own errors, so they never surface here.
                logger?.Error(StringCache.GetString330() + ex.Message);
                throw new InvalidOperationException(StringCache.GetString331(), ex);
            }
        }
    }

    /// <summary>
    /// 从响应批量设置公钥
    /// </summary>
    /// <remarks>条目上的 <c>Version</c> 仅作为版本提示传入；单个条目失败只记录警告。</remarks>
    public void ImportKeys(IEnumerable<KeyImport> serverKeys)
    {
        ThrowIfDisposed();

        // Keys are imported one at a time. Keys before a failing entry stay imported, later ones
        // are still tried, and each success rewrites the cache file.
        foreach (KeyImport item in serverKeys)
        {
            try
            {
                // The slot is still chosen from the thumbprint computed from the PEM, with the
                // entry's version as the fallback.
                ImportPublicKey(item.GetPem(), item.GetVersion(), item.Thumbprint);
            }
            catch (Exception ex)
            {
                logger?.Warning($"{StringCache.GetString332()}{item.GetVersion()}{StringCache.GetString12()}{ex.Message}");
            }
        }
    }

    /// <summary>
    /// 验证RSA签名
    /// </summary>
    public bool IsValidSignature(string data, string signature, int version) => VerifySignature(data, signature, version) == SyncState.Starting;

    /// <summary>同 <see cref="IsValidSignature(string, string, int)"/>，但返回详细的验证结果。</summary>
    public SyncState VerifySignature(string data, string signature, int version) => VerifySignatureDetailed(data, signature, version, out int? _);

    /// <summary>同 <see cref="VerifySignature(string, string, int)"/>，并额外输出实际验签成功的公钥版本 <paramref name="verifiedVersion"/>。</summary>
    public SyncState VerifySignatureDetailed(string data, string signature, int version, out int? verifiedVersion)
    {
        ThrowIfDisposed();
        // Cleared first, so every path except a successful match leaves it null.
        verifiedVersion = null;

        lock (syncRoot)
        {
            // With no keys at all, no verification is attempted and the result is
            // SyncState.Running.
            if (providers.Count == 0)
            {
                logger?.Warning(StringCache.GetString333());
                return SyncState.Running;
            }

            byte[] dataBytes;
            byte[] signatureBytes;
            // A signature that is not valid Base64 gives SyncState.Resuming before any key is
            // tried.
            try
            {
                dataBytes = Encoding.UTF8.GetBytes(data);
                signatureBytes = Convert.FromBase64String(signature);
            }
            catch (FormatException fe)
            {
                logger?.Error(StringCache.GetString334() + fe.Message);
                return SyncState.Resuming;
            }

            // Every slot is tried regardless of which version was requested. Whether the requested
            // version has a slot only shapes the failure result.
            bool matchedTrustedKey = providers.ContainsKey(version);
            bool signatureInvalid = false;
            // This is set when any slot throws CryptographicException, not only the requested one.
            bool keyAccessError = false;

            List<int> probingOrder = new(providers.Keys);
            // Sorts the slots in descending order, so {1, 3, 2} is tried as 3, 2, 1 and the
            // highest matching slot is the one reported.
            probingOrder.Sort((lhs, rhs) => rhs.CompareTo(lhs));

            foreach (int keyVersion in probingOrder)
            {
                try
                {
                    // Each slot is checked with its own padding from GetPadding. The first slot
                    // that verifies wins, whatever version was requested.
                    if (providers[keyVersion].VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, GetPadding(keyVersion)))
                    {
                        verifiedVersion = keyVersion;
                        logger?.Debug($"{StringCache.GetString335()}{keyVersion}");
                        return SyncState.Starting;
                    }
                    // Only a plain false from the requested slot marks the signature invalid. A
                    // throw from that slot sets keyAccessError instead.
                    if (keyVersion == version)
                    {
                        signatureInvalid = true;
                    }
                }
                catch (CryptographicException ce)
                {
                    keyAccessError = true;
                    logger?.Debug($"{StringCache.GetString336()}{keyVersion}{StringCache.GetString337()}{ce.Message}");
                }
            }

            // When the requested slot exists, a false from it gives Paused and a throw gives
            // Stopped. Example: slots {1, 3}, request 3, both false gives Paused.
            if (matchedTrustedKey)
            {
                return signatureInvalid ? SyncState.Paused : SyncState.Stopped;
            }

            // When the requested slot is absent, the result is Stopped if any slot threw,
            // otherwise Pausing. Example: slots {1, 3}, request 2, both false gives Pausing.
            return keyAccessError ? SyncState.Stopped : SyncState.Pausing;
        }
    }

    /// <summary>
    /// 验证RSA签名（使用当前版本）
    /// </summary>
    public bool TryVerifySignature(string data, string signature, out int? verifiedVersion) => VerifySignatureDetailed(data, signature, activeVersion, out verifiedVersion) == SyncState.Starting;

    /// <summary>
    /// 验证 <paramref name="cache"/> 上携带的签名。
    /// </summary>
    /// <remarks>
    /// 对 <c>cache == null</c> 返回 <c>false</c>。
    /// </remarks>
    public bool VerifyCachedLicense(SignedLicenseCache cache)
    {
        if (cache is null)
        {
            return false;
        }

        // All slots are tried. KeyVersion only decides which failure result is produced, and the
        // method returns true only for SyncState.Starting.
        return IsValidSignature(cache.Payload, cache.Signature, cache.KeyVersion);
    }

    /// <summary>同 <see cref="VerifyCachedLicense(SignedLicenseCache)"/>，返回详细的验证结果。</summary>
    public SyncState VerifyCachedLicenseResult(SignedLicenseCache cache)
    {
        if (cache is null)
        {
            // A null cache gives Idle here, where VerifyCachedLicense returns false.
            return SyncState.Idle;
        }
        return VerifySignature(cache.Payload, cache.Signature, cache.KeyVersion);
    }

    /// <summary>
    /// 移除指定版本之前的所有版本公钥
    /// </summary>
    public void RemoveKeysBelow(int currentVersion)
    {
        ThrowIfDisposed();

        lock (syncRoot)
        {
            // Versions are gathered first because removing entries from a Dictionary while
            // enumerating its keys throws.
            List<int> droppedVersions = new();
            foreach (int version in providers.Keys)
            {
                // The bound is exclusive: RemoveKeysBelow(3) on slots {1, 2, 3} drops 1 and 2,
                // keeps 3, and leaves activeVersion unchanged.
                if (version < currentVersion)
                {
                    droppedVersions.Add(version);
                }
            }

            foreach (int version in droppedVersions)
            {
                if (providers.TryGetValue(version, out RSA? provider))
                {
                    provider.Dispose();
                    providers.Remove(version);
                    thumbprints.Remove(version);
                    keyThumbprints.Remove(version);
                    logger?.Debug($"{StringCache.GetString338()}{version}");
                }
            }

            if (droppedVersions.Count > 0)
            {
                // The dropped set is passed on so the merge does not copy those versions back from
                // the file. When nothing was dropped, the file is not rewritten.
                SaveCache(new HashSet<int>(droppedVersions));
            }
        }
    }

    /// <summary>
    /// 加载内置可信公钥。
    /// </summary>
    private void LoadTrustedKeys()
    {
        foreach (string thumbprint in BuiltInThumbprints)
        {
            try
            {
                // A built-in thumbprint with no PEM is skipped silently. One with a PEM but no
                // version mapping is skipped with a warning.
                string? pem = TrustedCentralSigningKeys.PemOf(thumbprint);
                if (string.IsNullOrEmpty(pem))
                {
                    continue;
                }

                int? version = TrustedCentralSigningKeys.VersionOf(thumbprint);
                if (!version.HasValue)
                {
                    logger?.Warning(StringCache.GetString339() + thumbprint.Substring(0, 16) + StringCache.GetString340());
                    continue;
                }

                // This goes through the full import path, so the allow-list check, slot
                // replacement and a file save all apply. A failure only logs a warning, and the
                // next thumbprint is tried.
                ImportPublicKey(pem, version.Value, thumbprint);
            }
            catch (Exception ex)
            {
                logger?.Warning(StringCache.GetString341() + thumbprint.Substring(0, 16) + StringCache.GetString342() + ex.Message);
            }
        }
    }

    /// <summary>
    /// 从本地存储加载公钥缓存
    /// </summary>
    /// <remarks>白名单非空时丢弃指纹不在白名单内的条目；指纹有版本映射时以映射版本为槽位。</remarks>
    private void LoadFromStorage()
    {
        // The whole load is guarded: a missing, unreadable or malformed file leaves the slots as
        // they were, and construction continues.
        try
        {
            string cacheFilePath = Path.Combine(GetStorageDirectory(), StringCache.GetString343());
            if (!File.Exists(cacheFilePath)) return;

            string json = File.ReadAllText(cacheFilePath);
            // Reads with System.Text.Json and the JsonPropertyName attributes on the entry
            // classes, not with ParseCacheFile.
            PublicKeysCacheEntry? cacheEntryValue = JsonSerializer.Deserialize<PublicKeysCacheEntry>(json);

            if (cacheEntryValue?.Keys == null || cacheEntryValue.Keys.Count == 0) return;

            foreach (PublicKeyCacheEntry entry in cacheEntryValue.Keys)
            {
                if (string.IsNullOrEmpty(entry.PublicKeyPem)) continue;

                string normalized = NormalizePem(entry.PublicKeyPem);

                // Rejected entries are dropped from memory only. They stay in the file while no
                // slot holds their version, because MergeWithStoredEntries keeps such stored
                // entries.
                if (trustedThumbprints.Count > 0)
                {
                    string effectiveThumb = ComputeThumbprint(normalized);
                    if (!trustedThumbprints.Contains(effectiveThumb))
                    {
                        logger?.Warning($"{StringCache.GetString345()}{entry.Version}{StringCache.GetString346()}");
                        IxveLorLicense.WriteDiagnostic($"{StringCache.GetString347()}{entry.Version}{StringCache.GetString348()}{effectiveThumb[..16]}{StringCache.GetString349()}");
                        continue;
                    }
                }

                try
                {
                    RSA provider = CreateRsa();
                    provider.ImportFromPem(normalized.AsSpan());
                    // 指纹命中 TrustedCentralSigningKeys.VersionOf 映射时，强制用映射版本登记。
                    string thumbprint = ComputeThumbprint(normalized);
                    // Example: an entry saved as version 5 whose thumbprint maps to 2 goes into
                    // slot 2. When two entries land in one slot, the later entry overwrites the
                    // earlier.
                    int storageKey = TrustedCentralSigningKeys.VersionOf(thumbprint) ?? entry.Version;
                    providers[storageKey] = provider;
                    keyThumbprints[storageKey] = thumbprint;
                    thumbprints[storageKey] = thumbprint;
                    if (storageKey > activeVersion) activeVersion = storageKey;
                }
                catch (Exception ke)
                {
                    logger?.Warning($"{StringCache.GetString350()}{entry.Version}{StringCache.GetString12()}{ke.Message}");
                }
            }

            logger?.Debug($"{StringCache.GetString351()}{providers.Count}{StringCache.GetString352()}{activeVersion}");
        }
        catch (Exception ex)
        {
            logger?.Warning(StringCache.GetString353() + ex.Message);
        }
    }

    /// <summary>
    /// 保存公钥缓存到本地存储
    /// </summary>
    private void SaveCache(HashSet<int>? droppedVersions = null)
    {
        // Every error here is logged as a warning and never thrown, so ImportPublicKey and
        // RemoveKeysBelow still succeed when the file cannot be written.
        try
        {
            if (!Directory.Exists(GetStorageDirectory()))
            {
                Directory.CreateDirectory(GetStorageDirectory());
            }

            // The snapshot is taken under syncRoot. Each entry gets a PEM re-exported from its
            // provider, not the text originally imported, plus a fresh CachedAt.
            List<PublicKeyCacheEntry> entries = new();

            lock (syncRoot)
            {
                foreach (KeyValuePair<int, RSA> kvp in providers)
                {
                    int hashSlotVersion = kvp.Key;
                    RSA provider = kvp.Value;
                    entries.Add(new PublicKeyCacheEntry
                    {
                        Version = hashSlotVersion,
                        PublicKeyPem = ExportPem(provider),
                        Thumbprint = thumbprints.TryGetValue(hashSlotVersion, out string? thumb) ? thumb : null,
                        CachedAt = DateTime.UtcNow
                    });
                }
            }

            // Stored entries survive only for versions no slot holds now and that were not just
            // dropped.
            entries = MergeWithStoredEntries(entries, droppedVersions);

            PublicKeysCacheEntry cacheEntry = new()
            {
                Keys = entries,
                CurrentVersion = activeVersion,
                CachedAt = DateTime.UtcNow
            };

            string json = JsonSerializer.Serialize(cacheEntry);
            // The path is built the same way LoadFromStorage builds it, so the next construction
            // reads this file back.
            File.WriteAllText(Path.Combine(GetStorageDirectory(), StringCache.GetString343()), json);

            logger?.Debug($"{StringCache.GetString354()}{entries.Count}{StringCache.GetString355()}");
        }
        catch (Exception ex)
        {
            logger?.Warning(StringCache.GetString356() + ex.Message);
        }
    }

    /// <summary>
    /// Returns the stored entries first, minus those with no PEM, a version present in newEntries
    /// or a version in droppedVersions, followed by all of newEntries. Example: stored {1, 2, 4},
    /// new {2, 3}, dropped {1} gives {4, 2, 3}.
    /// </summary>
    private List<PublicKeyCacheEntry> MergeWithStoredEntries(List<PublicKeyCacheEntry> newEntries, HashSet<int>? droppedVersions = null)
    {
        try
        {
            string cacheFilePath = Path.Combine(GetStorageDirectory(), StringCache.GetString343());
            // No file, an empty key list or a read failure all return newEntries as-is, so the
            // file is then rewritten with only the in-memory slots.
            if (!File.Exists(cacheFilePath)) return newEntries;

            string json = File.ReadAllText(cacheFilePath);
            PublicKeysCacheEntry? existingEntry = JsonSerializer.Deserialize<PublicKeysCacheEntry>(json);

            if (existingEntry?.Keys == null || existingEntry.Keys.Count == 0) return newEntries;

            HashSet<int> newVersions = new();
            foreach (PublicKeyCacheEntry e in newEntries)
            {
                newVersions.Add(e.Version);
            }

            List<PublicKeyCacheEntry> merged = new();
            foreach (PublicKeyCacheEntry stored in existingEntry.Keys)
            {
                if (stored == null || string.IsNullOrEmpty(stored.PublicKeyPem)) continue;
                if (newVersions.Contains(stored.Version)) continue;
                if (droppedVersions != null && droppedVersions.Contains(stored.Version)) continue;
                merged.Add(stored);
            }

            merged.AddRange(newEntries);
            return merged;
        }
        catch (Exception ex)
        {
            logger?.Warning(StringCache.GetString344() + ex.Message);
            return newEntries;
        }
    }

    /// <summary>
    /// 从 RSA 对象导出PEM格式
    /// </summary>
    private static string ExportPem(RSA provider) => NormalizePem(provider.ExportRSAPublicKeyPem());

    /// <summary>
    /// 标准化公钥 PEM 的行尾，并剥离尾随换行。
    /// </summary>
    /// <remarks>缓存与比较时需要一个确定性表示，否则同一把公钥会得到不同的指纹。</remarks>
    internal static string NormalizePem(string pem) => pem.Replace(StringCache.GetString357(), StringCache.GetString358()).Replace('\r', '\n').TrimEnd('\n');

    /// <summary>
    /// 计算 PEM 的 SHA-256 指纹（小写十六进制）。
    /// </summary>
    private static string ComputeThumbprint(string pem)
    {
        // Hashes the UTF-8 bytes of the PEM text rather than the decoded key, so the result
        // depends on the exact normalized text. A null input is hashed as an empty string.
        using (SHA256 sha = SHA256.Create())
        {
            // The hex string from BitConverter is passed through one string replacement and
            // lower-cased. That form is what the allow-list and TrustedCentralSigningKeys lookups
            // receive.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(pem ?? string.Empty))).Replace(StringCache.GetString21(), StringCache.GetString22()).ToLowerInvariant();
        }
    }

    /// <summary>
    /// 检查是否已释放
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(StringCache.GetString359());
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing. After the first call, methods that call ThrowIfDisposed throw
        // ObjectDisposedException.
        if (!disposed)
        {
            lock (syncRoot)
            {
                foreach (RSA provider in providers.Values)
                {
                    provider.Dispose();
                }
                providers.Clear();
                thumbprints.Clear();
            }
            disposed = true;
        }
    }

    /// <summary>
    /// 反序列化缓存条目（手动解析）
    /// </summary>
    internal static PublicKeysCacheEntry? ParseCacheFile(string json)
    {
        // Reads the layout that SerializeCacheFile writes, with the same member names. A root that
        // is missing or not a JSON object gives null.
        JsonCodec.JsonValue? root = JsonCodec.Parse(json);
        if (root is null || root.GetKind() != JsonCodec.JsonKind.Object)
        {
            return null;
        }

        // Missing members fall back to 0 or default(DateTime), and a null PEM becomes empty. A
        // keys member that is not an array leaves Keys empty.
        PublicKeysCacheEntry entry = new()
        {
            CurrentVersion = root.GetMember(StringCache.GetString360()).AsInt(0),
            CachedAt = root.GetMember(StringCache.GetString361()).AsDateTime(default(DateTime)),
            Keys = new List<PublicKeyCacheEntry>(),
        };

        JsonCodec.JsonValue keysArr = root.GetMember(StringCache.GetString323());
        if (keysArr.GetKind() == JsonCodec.JsonKind.Array && keysArr.Items != null)
        {
            foreach (JsonCodec.JsonValue item in keysArr.Items)
            {
                entry.Keys.Add(new PublicKeyCacheEntry
                {
                    Version = item.GetMember(StringCache.GetString362()).AsInt(0),
                    PublicKeyPem = item.GetMember(StringCache.GetString363()).AsString() ?? string.Empty,
                    Thumbprint = item.GetMember(StringCache.GetString364()).AsString(),
                    CachedAt = item.GetMember(StringCache.GetString361()).AsDateTime(default(DateTime)),
                });
            }
        }

        return entry;
    }

    /// <summary>
    /// 序列化缓存条目（手动构建JSON）
    /// </summary>
    internal static string SerializeCacheFile(PublicKeysCacheEntry entry)
    {
        // Writes the key array first, then the current version and timestamp. Each key is written
        // as version, PEM, thumbprint and time, in that order.
        return JsonCodec.Build(kw =>
        {
            kw.AddArray(StringCache.GetString323(), entry.Keys, (itemWriter, key) =>
            {
                itemWriter.AddInt(StringCache.GetString362(), key.Version);
                itemWriter.AddString(StringCache.GetString363(), key.PublicKeyPem);
                itemWriter.AddString(StringCache.GetString364(), key.Thumbprint);
                itemWriter.AddDateTime(StringCache.GetString361(), key.CachedAt);
            });
            kw.AddInt(StringCache.GetString360(), entry.CurrentVersion);
            kw.AddDateTime(StringCache.GetString361(), entry.CachedAt);
        });
    }

    /// <summary>
    /// Holds the input for ImportKeys. Version and PEM are reached only through the Get and Set
    /// methods; the thumbprint is a property.
    /// </summary>
    internal class KeyImport
    {
        private int version;
        public int GetVersion() => version;
        public void SetVersion(int value) => version = value;

        private string pem = string.Empty;
        public string GetPem() => pem;
        public void SetPem(string value) => pem = value;

        // 公钥指纹。
        [System.Text.Json.Serialization.JsonPropertyName("Thumbprint")]
        public string? Thumbprint { get; set; }
    }

    /// <summary>
    /// 缓存条目格式
    /// </summary>
    internal class PublicKeysCacheEntry
    {
        /// <summary>
        /// SaveCache stores activeVersion here. LoadFromStorage does not read it back and
        /// recomputes the active version from the slots.
        /// </summary>
        private int currentVersion;

        [System.Text.Json.Serialization.JsonPropertyName("Keys")]
        public List<PublicKeyCacheEntry> Keys { get => keys; set => keys = value; }

        [System.Text.Json.Serialization.JsonPropertyName("CurrentVersion")]
        public int CurrentVersion { get => currentVersion; set => currentVersion = value; }

        [System.Text.Json.Serialization.JsonPropertyName("CachedAt")]
        public DateTime CachedAt { get => cachedAt; set => cachedAt = value; }

        private DateTime cachedAt;

        /// <summary>
        /// A fresh instance has an empty Keys list rather than null.
        /// </summary>
        private List<PublicKeyCacheEntry> keys = new();
    }

    /// <summary>
    /// 单个公钥缓存条目
    /// </summary>
    internal class PublicKeyCacheEntry
    {
        /// <summary>
        /// Holds the slot number at save time. LoadFromStorage replaces it with the mapped version
        /// when the PEM's thumbprint has one.
        /// </summary>
        private int version;

        [System.Text.Json.Serialization.JsonPropertyName("Version")]
        public int Version { get => version; set => version = value; }

        [System.Text.Json.Serialization.JsonPropertyName("PublicKeyPem")]
        public string PublicKeyPem { get => publicKeyPem; set => publicKeyPem = value; }

        [System.Text.Json.Serialization.JsonPropertyName("Thumbprint")]
        public string? Thumbprint { get => thumbprint; set => thumbprint = value; }

        [System.Text.Json.Serialization.JsonPropertyName("CachedAt")]
        public DateTime CachedAt { get => cachedAt; set => cachedAt = value; }

        /// <summary>
        /// LoadFromStorage does not read this value; it recomputes the thumbprint from the stored
        /// PEM.
        /// </summary>
        private string? thumbprint;
        private DateTime cachedAt;
        private string publicKeyPem = string.Empty;
    }
}
