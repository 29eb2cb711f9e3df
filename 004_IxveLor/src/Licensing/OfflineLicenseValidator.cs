/*
 * Checks licenses against a locally stored signed cache and writes newly received signed documents
 * into that store. StoreSignedLicense saves a document together with clock-tracking values
 * produced by RebuildWindow. CheckLicense later loads it, asks the client for an activation state
 * and runs AdvanceWindow to catch the system clock going backwards. It then checks expiry, a
 * fallback plan, fingerprint and timestamp validation and the product key before building a
 * result. Per-key clock windows sit in a dictionary guarded by _sync and are written back to the
 * store when a backward jump is seen, on first use, or once a minute has passed since the last
 * write. BindLicense records the error text that CheckLicense reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using App.Strings;
using IxveLor.Contracts.Licensing;
using IxveLor.SDK.Internal;

namespace Licensing;

internal sealed class OfflineLicenseValidator
{
    private const string BindingMismatchCode = "CACHE_BINDING_MISMATCH";
    internal const string ClockMismatchCode = "CACHE_CLOCK_MISMATCH";
    private const string ClockMismatchMessage = "Часы компьютера показывают не то время — проверьте дату и время или подключитесь к интернету, потом запустите продукт снова.";

    private readonly System.Func<DateTime> _utcNow;
    /// <summary>
    /// Volatile because BindLicense may set it on one thread while CheckLicense reads it on
    /// another. Null means the last bind succeeded or none has run.
    /// </summary>
    private volatile string _bindError;
    private readonly ILicenseCacheStore _cache;
    private readonly LicenseClient _client;
    private readonly LicenseValidator _validator;
    private readonly IxveLor.SDK.ILicenseLogger _logger;
    private readonly int _cacheDays;

    internal static IxveLor.SDK.LicenseResult BlockedResult(string message = null) => IxveLor.SDK.LicenseResult.Blocked(
        StringCache.GetString116(),
        string.IsNullOrEmpty(message)
            ? Localizer.Translate(StringCache.GetString117(), StringCache.GetString118())
            : Localizer.TranslateCode(StringCache.GetString116(), message),
        null);

    /// <summary>
    /// An empty key, or a payload without a usable signed time, skips the clock check and counts as
    /// acceptable. A store load failure is only logged, and the window is still advanced with a
    /// null cache, in which case AdvanceWindow does not persist anything.
    /// </summary>
    internal bool ValidateCachedPayload(string key, string signedPayload)
    {
        if (string.IsNullOrEmpty(key))
        {
            return true;
        }
        DateTime? signedAt = ParseLicenseDate(signedPayload);
        if (signedAt is null)
        {
            return true;
        }
        SignedLicenseCache cache = null;
        try
        {
            cache = _cache.LoadLicense(key);
        }
        catch (Exception ex)
        {
            _logger?.Debug(StringCache.GetString119() + ex.GetType().Name + StringCache.GetString18());
        }
        return AdvanceWindow(key, cache, signedAt.Value);
    }

    /// <summary>
    /// Chains with a null clock, so the second constructor falls back to DateTime.UtcNow.
    /// </summary>
    public OfflineLicenseValidator(ILicenseCacheStore cache, LicenseClient juror, int cacheDays = 7, IxveLor.SDK.ILicenseLogger logger = null)
        : this(cache, juror, cacheDays, logger, null)
    {
    }

    /// <summary>
    /// In-memory clock windows per key. Keys are case-insensitive, and every read and write of this
    /// dictionary takes _sync.
    /// </summary>
    private readonly Dictionary<string, CacheWindow> _windows = new Dictionary<string, CacheWindow>(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new object();
    /// <summary>
    /// Per-key feature snapshot from the last successful CheckLicense. A null value marks a key
    /// whose latest check has not succeeded.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _entries = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The utcNow parameter makes the validator's own clock injectable. Both the store and the
    /// client are required and throw ArgumentNullException when null.
    /// </summary>
    public OfflineLicenseValidator(ILicenseCacheStore cache, LicenseClient juror, int cacheDays, IxveLor.SDK.ILicenseLogger logger, System.Func<DateTime> utcNow)
    {
        _cache = cache ?? throw new ArgumentNullException(StringCache.GetString46());
        _client = juror ?? throw new ArgumentNullException(StringCache.GetString120());
        _validator = new LicenseValidator(logger);
        _cacheDays = cacheDays;
        _logger = logger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Returns null for an empty key, an unknown key, or a key whose last check stored null.
    /// </summary>
    internal CacheEntry GetCacheEntry(string key)
    {
        if (string.IsNullOrEmpty(key) ||
            !_entries.TryGetValue(key, out CacheEntry value))
        {
            return null;
        }
        return value;
    }

    public IxveLor.SDK.LicenseResult CheckLicense(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        // Clears any earlier entry first, so every early return or exception below leaves the key
        // with no cached entry.
        _entries[key] = null;
        try
        {
            _cache.ClearAll();
            SignedLicenseCache cached = _cache.LoadLicense(key);
            if (cached == null)
            {
                _logger?.Debug(StringCache.GetString121());
                return null;
            }
            SyncState assessment = _client.Activate(cached);
            // Any activation state other than Starting ends the check as "could not verify". A
            // recorded bind error takes priority for the message. Running and Pausing get their
            // own message, and other states are logged and share the last message.
            if (assessment != SyncState.Starting)
            {
                if (_bindError != null)
                {
                    _logger?.Warning(StringCache.GetString122() + _bindError + StringCache.GetString18());
                    return IxveLor.SDK.LicenseResult.CouldNotVerify(StringCache.GetString123(), Localizer.Translate(StringCache.GetString124(), StringCache.GetString125()));
                }
                else if (assessment == SyncState.Running || assessment == SyncState.Pausing)
                {
                    _logger?.Warning(StringCache.GetString126());
                    return IxveLor.SDK.LicenseResult.CouldNotVerify(StringCache.GetString123(), Localizer.Translate(StringCache.GetString127(), StringCache.GetString128()));
                }
                else
                {
                    _logger?.Warning(StringCache.GetString129() + assessment + StringCache.GetString130());
                }
                return IxveLor.SDK.LicenseResult.CouldNotVerify(StringCache.GetString123(), Localizer.Translate(StringCache.GetString131(), StringCache.GetString132()));
            }
            LicenseRecord payload = System.Text.Json.JsonSerializer.Deserialize<LicenseRecord>(
                cached.Payload, JsonOptions);
            if (payload == null)
            {
                _logger?.Warning(StringCache.GetString133());
                return null;
            }
            // The clock window uses the payload's signed time, or the cache record's SignedAt when
            // the payload carries the default value. A detected clock rollback blocks the license.
            if (!AdvanceWindow(key, cached,
                    payload.SignedAtUtc != default(System.DateTime) ? payload.SignedAtUtc : cached.SignedAt))
            {
                return BlockedResult();
            }
            DateTime? validUntil = payload.CacheValidUntil;
            // Only a payload without CacheValidUntil is checked by the store's own Validate.
            if (validUntil is null && !_cache.Validate(cached))
            {
                _logger?.Info(StringCache.GetString134());
                return IxveLor.SDK.LicenseResult.Blocked(StringCache.GetString135(), Localizer.Translate(StringCache.GetString136(), StringCache.GetString137()), null);
            }
            // A lifted comparison with a null CacheValidUntil yields false, so a missing validity
            // date never counts as expired here.
            bool expired = payload.CacheValidUntil < System.DateTime.UtcNow;
            // An expired cache can still pass through the fallback plan. Without one, the cached
            // record is evicted and the license is blocked.
            CachedPlan plan = expired ? GetCachedPlan(payload) : null;
            if (expired && plan == null)
            {
                _logger?.Info(StringCache.GetString138());
                _cache.Evict(key);
                return IxveLor.SDK.LicenseResult.Blocked(StringCache.GetString135(), Localizer.Translate(StringCache.GetString136(), StringCache.GetString137()), null);
            }
            // When a fallback plan is used, its expiry replaces the payload's validity date for
            // the validator's timestamp check.
            System.DateTime? effectiveUntil = plan == null ? payload.CacheValidUntil : plan.ExpiresAtUtc;
            LicenseCheckResult check = _validator.Validate(
                payload.MachineFingerprint,
                payload.SignedAtUtc != default(System.DateTime) ? payload.SignedAtUtc : cached.SignedAt, effectiveUntil,
                payload.StableFingerprint,
                LicenseValidator.IsEnforced(payload.IsValid, payload.BindingMode));
            if (!check.IsAcceptable)
            {
                TimestampCheckResult timestamp = check.TimestampResult;
                // Only a failed timestamp result picks the message: Missing reuses the expiry
                // block, Partial uses the generic blocked result, and anything else, including a
                // fingerprint failure, gets the third block.
                ResultKind kind = timestamp != null && !timestamp.IsAcceptable ? timestamp.Status : ResultKind.Ok;
                _logger?.Warning(StringCache.GetString139());
                if (kind == ResultKind.Missing)
                {
                    return IxveLor.SDK.LicenseResult.Blocked(StringCache.GetString135(), Localizer.Translate(StringCache.GetString136(), StringCache.GetString137()), null);
                }
                if (kind == ResultKind.Partial)
                {
                    return BlockedResult();
                }
                return IxveLor.SDK.LicenseResult.Blocked(StringCache.GetString140(), Localizer.Translate(StringCache.GetString141(), StringCache.GetString142()), null);
            }
            // A record stored under this key but signed for another product key is evicted and
            // yields null rather than a result.
            if (payload.ProductKey != key)
            {
                _logger?.Warning(StringCache.GetString143());
                _cache.Evict(key);
                return null;
            }
            if (plan != null)
            {
                // The cast truncates toward zero, so 2.9 days left reports 2. A plan whose expiry
                // has just passed is clamped to 0.
                int remaining = (int)(plan.ExpiresAtUtc - System.DateTime.UtcNow).TotalDays;
                if (remaining < 0)
                {
                    remaining = 0;
                }
                _logger?.Info(StringCache.GetString144() + plan.Tier + StringCache.GetString145() + remaining + StringCache.GetString146());
                // A fallback result is always valid and offline, and carries the plan's tier and
                // features without an expiry date or day count.
                return new IxveLor.SDK.LicenseResult
                {
                    IsValid = true,
                    Status = LicenseCheckStatus.Active,
                    LicenseId = payload.LicenseId,
                    ExpiresAt = default(System.DateTime?),
                    DaysRemaining = default(int?),
                    Features = plan.Features,
                    Message = Localizer.Translate(StringCache.GetString147(), StringCache.GetString148()),
                    ErrorCode = null,
                    IsOfflineMode = true,
                    PlanTier = plan.Tier,
                    BillingModel = EnumWire.FromWireName<BillingModel>(payload.BillingModel, (BillingModel)255),
                    LicenseMode = EnumWire.FromWireName<LicenseMode>(payload.LicenseMode, (LicenseMode)255),
                    FeatureLimits = null,
                };
            }
            IxveLor.SDK.LicenseResult result = ToResult(payload, _utcNow());
            // The entry is stored only on this path, and BuildCacheEntry may still store null for
            // payloads that do not qualify.
            _entries[key] = BuildCacheEntry(payload);
            int days = (int)(cached.CacheValidUntil - System.DateTime.UtcNow).TotalDays;
            if (days < 0)
            {
                days = 0;
            }
            _logger?.Info(StringCache.GetString149() + days + StringCache.GetString150());
            // Only valid results get their message replaced by the remaining-cache-days text.
            // Invalid ones keep the payload's translated message.
            if (result.IsValid)
            {
                result.Message = Localizer.TranslateFormat(StringCache.GetString151(), StringCache.GetString152(), new object[] { days });
            }
            return result;
        }
        catch (App.Json.ProbeException)
        {
            _logger?.Warning(StringCache.GetString153());
            // Failing to identify the machine gets its own result. Every other exception is logged
            // and turns into null.
            return IxveLor.SDK.IxveLorLicense.MachineNotIdentifiedResult(key);
        }
        catch (System.Exception ex)
        {
            _logger?.Error(StringCache.GetString154() + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Despite its name, expiresAt receives a signed timestamp. A window is rebuilt from the cached
    /// record when the key has none yet, or when this timestamp is newer than the one already
    /// recorded. In the window, SignedUntilUtc is the last observed "now", ExpiresUtc is the
    /// highest "now" ever seen, and OfflineElapsed adds up backward jumps. The method returns false
    /// when either rollback measure exceeds MaxClockDrift.
    /// </summary>
    private bool AdvanceWindow(string key, SignedLicenseCache? cached, System.DateTime expiresAt)
    {
        DateTime now = _utcNow();
        CacheWindow entry;
        bool isHeadAdvance;
        bool withinGrace;
        lock (_sync)
        {
            if (!_windows.TryGetValue(key, out CacheWindow state) || state.LastCheckedUtc < expiresAt)
            {
                CacheWindow newState = new CacheWindow();
                newState.LastCheckedUtc = expiresAt;
                newState.ExpiresUtc = Later(expiresAt, cached?.ClockHighWaterUtc ?? expiresAt);
                newState.SignedUntilUtc = cached?.ClockLastSeenUtc;
                newState.OfflineElapsed = TimeSpan.FromTicks(Math.Max(0L, cached?.ClockBackwardTicks ?? 0L));
                newState.ClockRecheckUtc = default(DateTime?);
                state = newState;
                _windows[key] = state;
            }
            // The clock moved back: the last observed time is later than now. For example, with
            // last seen 10:00 and now 09:00, one hour is added to OfflineElapsed.
            bool headAdvanced = state.SignedUntilUtc is DateTime alreadySeen && now < alreadySeen;
            if (headAdvanced)
            {
                state.OfflineElapsed = state.OfflineElapsed + (state.SignedUntilUtc.Value - now);
            }
            state.SignedUntilUtc = now;
            if (now > state.ExpiresUtc)
            {
                state.ExpiresUtc = now;
            }
            // Persisting happens on a backward jump, on the first check, or when at least
            // PersistInterval lies between now and the last save. Duration makes the interval
            // count in either direction.
            isHeadAdvance = headAdvanced ||
                state.ClockRecheckUtc is not DateTime saved || (now - saved).Duration() >= PersistInterval;
            if (isHeadAdvance)
            {
                state.ClockRecheckUtc = now;
            }
            // With a high-water mark of 12:00 and now at 09:30, the gap is 2.5 h, which exceeds
            // the 2 h limit and fails. Accumulated backward time over 2 h fails as well.
            withinGrace = state.ExpiresUtc - now <= MaxClockDrift && state.OfflineElapsed <= MaxClockDrift;
            // A clone is taken so the values written to the store and the log outside the lock
            // cannot be changed by another thread.
            entry = state.Clone();
        }
        if (isHeadAdvance && cached != null)
        {
            // The store write happens outside the lock, and only when a cache record exists to
            // supply the signature.
            _cache.SaveLicense(key, cached.Signature, entry.ExpiresUtc, entry.SignedUntilUtc, entry.OfflineElapsed.Ticks);
        }
        if (!withinGrace)
        {
            _logger?.Warning(StringCache.GetString155() + (entry.ExpiresUtc - now).TotalHours.ToString(StringCache.GetString156()) + StringCache.GetString157() + entry.OfflineElapsed.TotalHours.ToString(StringCache.GetString156()) + StringCache.GetString158());
        }
        return withinGrace;
    }

    /// <summary>
    /// Returns the later of the two values. On a tie it returns floor.
    /// </summary>
    private static DateTime Later(DateTime cand, DateTime floor)
    {
        if (!(cand > floor))
        {
            return floor;
        }

        return cand;
    }

    /// <summary>
    /// Returns null unless the payload is valid, binding-enforced, signed and carries feature keys.
    /// The entry lasts until the later of signed time plus MaxOfflineAge and CacheValidUntil; a
    /// missing CacheValidUntil becomes MinValue, so the signed age decides. An end time that is not
    /// in the future yields null.
    /// </summary>
    private CacheEntry BuildCacheEntry(LicenseRecord payload)
    {
        if (!payload.IsValid)
        {
            return null;
        }
        if (!LicenseValidator.IsEnforced(payload.IsValid, payload.BindingMode))
        {
            return null;
        }
        if (payload.SignedAtUtc == default(System.DateTime))
        {
            return null;
        }
        if (payload.FeatureKeys is null)
        {
            return null;
        }
        System.DateTime until = Later(payload.SignedAtUtc.Add(LicenseValidator.MaxOfflineAge), payload.CacheValidUntil ?? System.DateTime.MinValue);
        if (until <= _utcNow())
        {
            return null;
        }
        CacheEntry entry = new CacheEntry();
        entry.FeatureKeys = IxveLor.SDK.IxveLorLicense.ExtractFeatureKeys(payload);
        entry.RevokedKeys = (IReadOnlyList<string>)(payload.Features ?? System.Array.Empty<string>());
        entry.CachedAt = until;
        return entry;
    }

    public bool VerifyPayload(string key, string signedPayload)
    {
        return _validator.ValidateKey(key, signedPayload, true).IsValid;
    }

    /// <summary>
    /// Needs a successful response with a signed payload. Any failure while building or storing is
    /// logged as a warning and swallowed, so the caller is never told that the cache was not
    /// written.
    /// </summary>
    public void StoreSignedLicense(string key, LicenseResponse document)
    {
        if (string.IsNullOrEmpty(key) || document == null)
        {
            return;
        }
        if (!document.Success || string.IsNullOrEmpty(document.SignedPayload))
        {
            _logger?.Debug(StringCache.GetString159());
            return;
        }
        try
        {
            System.DateTime now = _utcNow();
            DateTime seen = document.SignedAt ?? now;
            // The window is rebuilt before the record is created, so the saved clock fields start
            // from the current state rather than from defaults.
            CacheWindow grace = RebuildWindow(key, ParseLicenseDate(document.SignedPayload), now);
            SignedLicenseCache document2 = new SignedLicenseCache
            {
                Payload = document.SignedPayload ?? string.Empty,
                Signature = document.Signature ?? string.Empty,
                ClockHighWaterUtc = grace.ExpiresUtc,
                ClockLastSeenUtc = grace.SignedUntilUtc,
                ClockBackwardTicks = grace.OfflineElapsed.Ticks,
                ProductKey = key,
                SignedAt = seen,
                KeyVersion = document.KeyVersion,
                CacheValidUntil = ReadValidUntil(document) ?? System.DateTime.UtcNow.AddDays(_cacheDays),
            };
            _cache.StoreLicense(key, document2);
            _logger?.Debug(StringCache.GetString160() + _cacheDays + StringCache.GetString161());
        }
        catch (System.Exception ex)
        {
            _logger?.Warning(StringCache.GetString162() + ex.Message);
        }
    }

    /// <summary>
    /// Builds the window to be stored with a new signed document. The in-memory window is
    /// preferred, and the store is read only when the key has none. A newer signed time, or no
    /// prior state, starts a clean window with zero backward time. Otherwise the accumulated
    /// backward time, plus any new jump, and the high-water mark are carried over.
    /// </summary>
    private CacheWindow RebuildWindow(string key, System.DateTime? seen, DateTime now)
    {
        CacheWindow floor;
        lock (_sync)
        {
            floor = _windows.TryGetValue(key, out CacheWindow state) ? state.Clone() : null;
        }
        SignedLicenseCache cached = null;
        if (floor is null)
        {
            try
            {
                cached = _cache.LoadLicense(key);
            }
            catch (Exception ex)
            {
                _logger?.Debug(StringCache.GetString163() + ex.GetType().Name + StringCache.GetString164());
            }
        }
        if (cached is not null)
        {
            DateTime? cachedSeenNullable = ParseLicenseDate(cached.Payload);
            DateTime cachedSeen = cachedSeenNullable.HasValue ? cachedSeenNullable.GetValueOrDefault() : cached.SignedAt;
            CacheWindow seedState = new CacheWindow();
            seedState.LastCheckedUtc = cachedSeen;
            DateTime? highWater = cached.ClockHighWaterUtc;
            seedState.ExpiresUtc = Later(cachedSeen, highWater.GetValueOrDefault(cachedSeen));
            seedState.SignedUntilUtc = cached.ClockLastSeenUtc;
            seedState.OfflineElapsed = TimeSpan.FromTicks(Math.Max(0L, cached.ClockBackwardTicks));
            floor = seedState;
        }
        // A document with no parseable signed time never counts as a new head, so it cannot reset
        // the rollback measures of an existing window.
        bool isNewHead = seen.HasValue &&
                         (floor is null || seen.GetValueOrDefault() > floor.LastCheckedUtc);
        if (isNewHead || floor is null)
        {
            CacheWindow fresh = new CacheWindow();
            fresh.LastCheckedUtc = seen ?? now;
            fresh.ExpiresUtc = Later(seen ?? now, now);
            fresh.SignedUntilUtc = now;
            fresh.OfflineElapsed = TimeSpan.Zero;
            fresh.ClockRecheckUtc = now;
            floor = fresh;
        }
        else
        {
            TimeSpan shift = floor.OfflineElapsed;
            // As in AdvanceWindow, a last observed time later than now adds the difference to the
            // carried backward total.
            if (floor.SignedUntilUtc is DateTime save && now < save)
            {
                shift += save - now;
            }
            DateTime? seenNullable = seen;
            CacheWindow fresh2 = new CacheWindow();
            fresh2.LastCheckedUtc = seenNullable.HasValue ? seenNullable.GetValueOrDefault() : floor.LastCheckedUtc;
            fresh2.ExpiresUtc = Later(floor.ExpiresUtc, now);
            fresh2.SignedUntilUtc = now;
            fresh2.OfflineElapsed = shift;
            fresh2.ClockRecheckUtc = now;
            floor = fresh2;
        }
        // The new window replaces the stored one under the same lock. A clone is returned so the
        // caller cannot change the stored state.
        object syncRoot = _sync;
        bool lockTaken = false;
        try
        {
            System.Threading.Monitor.Enter(syncRoot, ref lockTaken);
            _windows[key] = floor;
        }
        finally
        {
            if (lockTaken)
            {
                System.Threading.Monitor.Exit(syncRoot);
            }
        }
        return floor.Clone();
    }

    /// <summary>
    /// Returns the payload's SignedAtUtc. Null comes back for an empty string, malformed JSON, a
    /// JSON null, or a default timestamp. Only JsonException is caught.
    /// </summary>
    internal static DateTime? ParseLicenseDate(string rawPayload)
    {
        if (string.IsNullOrEmpty(rawPayload))
        {
            return default(DateTime?);
        }
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<LicenseRecord>(rawPayload, JsonOptions) is { SignedAtUtc: DateTime f } && f != default(DateTime) ? f : default(DateTime?);
        }
        catch (System.Text.Json.JsonException)
        {
            return default(DateTime?);
        }
    }

    private static DateTime? ReadValidUntil(LicenseResponse document)
    {
        if (string.IsNullOrEmpty(document.SignedPayload))
        {
            return default(System.DateTime?);
        }
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<LicenseRecord>(document.SignedPayload, JsonOptions)?.CacheValidUntil;
        }
        catch (System.Text.Json.JsonException)
        {
            return default(System.DateTime?);
        }
    }

    /// <summary>
    /// A successful store clears the recorded error. A failure keeps its text in _bindError, which
    /// CheckLicense reports when activation does not reach Starting.
    /// </summary>
    public void BindLicense(string key, int documentVersion)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        try
        {
            _client.StoreLicense(key, documentVersion, null);
            _bindError = null;
        }
        catch (System.Exception ex)
        {
            string text = StringCache.GetString165() + documentVersion + StringCache.GetString12() + ex.Message;
            _bindError = text;
            _logger?.Warning(StringCache.GetString166() + ex.Message);
        }
    }

    /// <summary>
    /// A plan is returned only when the fallback expiry lies in the future, the tier name maps to a
    /// known value other than the 255 sentinel, and at least one fallback feature is present.
    /// </summary>
    private static CachedPlan GetCachedPlan(LicenseRecord payload)
    {
        if (!payload.FallbackUntil.HasValue || payload.FallbackUntil.Value <= System.DateTime.UtcNow)
        {
            return null;
        }

        PlanTier tier = EnumWire.FromWireName<PlanTier>(payload.FallbackTier, (PlanTier)255);
        if (tier == (PlanTier)255)
        {
            return null;
        }

        string[] features = payload.FallbackFeatures;
        if (features == null || features.Length == 0)
        {
            return null;
        }

        return new CachedPlan(payload.FallbackUntil.Value, tier, features);
    }

    /// <summary>
    /// A tier, billing model or license mode that does not map falls back to the sentinel value 255
    /// cast to the enum.
    /// </summary>
    private static IxveLor.SDK.LicenseResult ToResult(
        LicenseRecord payload,
        System.DateTime now)
    {
        (string[] features, Dictionary<string, int> featureLimits) = FeatureParser.Normalize(payload);
        return new IxveLor.SDK.LicenseResult
        {
            IsValid = payload.IsValid,
            Status = LicenseCheckStatuses.FromWire(payload.Status),
            LicenseId = payload.LicenseId,
            ExpiresAt = payload.ExpiresAt,
            DaysRemaining = ExpiryCalculator.CalculateDaysRemaining(payload.DaysRemaining, payload.ExpiresAt, now),
            Features = features,
            Message = Localizer.TranslateCode(payload.ErrorCode, payload.Message) ?? string.Empty,
            ErrorCode = payload.ErrorCode,
            IsOfflineMode = true,
            PlanTier = EnumWire.FromWireName<PlanTier>(payload.PlanTier, (PlanTier)255),
            BillingModel = EnumWire.FromWireName<BillingModel>(payload.BillingModel, (BillingModel)255),
            LicenseMode = EnumWire.FromWireName<LicenseMode>(payload.LicenseMode, (LicenseMode)255),
            FeatureLimits = featureLimits,
        };
    }

    /// <summary>
    /// This two-hour tolerance applies both to how far the high-water mark may sit ahead of now and
    /// to the total of backward jumps.
    /// </summary>
    private static readonly System.TimeSpan MaxClockDrift = System.TimeSpan.FromHours(2.0);

    /// <summary>
    /// Limits store writes from AdvanceWindow to about one per minute when the clock has not moved
    /// back.
    /// </summary>
    private static readonly System.TimeSpan PersistInterval = System.TimeSpan.FromMinutes(1.0);

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new System.Text.Json.JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Clone copies the whole window, because every property is a value type (DateTime, nullable
    /// DateTime or TimeSpan).
    /// </summary>
    private sealed class CacheWindow
    {
        public System.DateTime LastCheckedUtc { get; set; }

        public System.DateTime ExpiresUtc { get; set; }

        public System.DateTime? SignedUntilUtc { get; set; }

        public System.TimeSpan OfflineElapsed { get; set; }

        public System.DateTime? ClockRecheckUtc { get; set; }

        public CacheWindow Clone()
        {
            return (CacheWindow)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// The features array is stored as the reference given, not copied.
    /// </summary>
    private sealed class CachedPlan
    {
        public CachedPlan(System.DateTime expiresAtUtc, PlanTier tier, string[] features)
        {
            ExpiresAtUtc = expiresAtUtc;
            Tier = tier;
            Features = features;
        }

        public System.DateTime ExpiresAtUtc { get; }

        public PlanTier Tier { get; }

        public string[] Features { get; }
    }
}
