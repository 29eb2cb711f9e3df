/*
 * Exercises the SDK's offline licence checks: the server-time fences of
 * LicenseValidator.CheckTimestamp, the rollback window of
 * OfflineLicenseValidator.ValidateCachedPayload, and CheckLicense over a cached signed record. An
 * in-memory Store implements ILicenseCacheStore with one record shared by every product key. Each
 * validator takes a clock delegate, so a test moves time by reassigning a captured variable.
 */
using IxveLor.SDK.Internal;
using Licensing;
using Xunit;

namespace IxveLor.Tests.SDK;

/// <summary>The clock fences, the rollback window and the offline cache behind the SDK's signature check.</summary>
public class OfflineLicenseValidatorTests
{
    /// <summary>
    /// Fixed UTC instant the rollback test steps backwards from, so the outcome never depends on
    /// the real clock.
    /// </summary>
    private static readonly DateTime Noon = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private const string Payload = "{\"signedAtUtc\":\"2026-06-01T11:00:00Z\"}";

    /// <summary>
    /// Keeps whichever record was last set, regardless of product key. LoadLicense hands that
    /// record back, Evict only counts calls, and Validate applies the same IsValid2 check the cache
    /// uses.
    /// </summary>
    private sealed class Store : ILicenseCacheStore
    {
        public SignedLicenseCache? Cache;
        public int Evictions;
        public void StoreLicense(string productKey, SignedLicenseCache cache) => Cache = cache;
        public SignedLicenseCache LoadLicense(string productKey) => Cache!;
        public bool Validate(SignedLicenseCache cache) => LicenseCaching.LicenseFileCache.IsValid2(cache);
        public void SaveLicense(string productKey, string payload, DateTime signedAt, DateTime? validUntil, long keyVersion) { }
        public void Evict(string productKey) => Evictions++;
        public void Refresh(string productKey) { }
        public void ClearAll() { }
    }

    /// <summary>
    /// Each call builds a fresh validator over the given store, so a second call sees only what the
    /// store's record holds, as a restarted process would.
    /// </summary>
    private static OfflineLicenseValidator Validator(Store store, Func<DateTime> now) =>
        new OfflineLicenseValidator(store, new LicenseClient(null, Directory.CreateTempSubdirectory().FullName), 7, null, now);

    [Fact]
    public void Server_time_is_refused_beyond_five_minutes_ahead_or_a_day_old_unless_the_expiry_is_still_ahead()
    {
        var fences = new LicenseValidator();
        var now = DateTime.UtcNow;

        // Four minutes ahead is inside the five-minute fence. Six minutes ahead is Partial and
        // stays refused even with an expiry thirty days out. Twenty-five hours old is Missing, but
        // it is accepted while the expiry is a day ahead and refused once the expiry passed a
        // minute ago.
        Assert.True(fences.CheckTimestamp(now.AddMinutes(4)).IsAcceptable);
        Assert.Equal(ResultKind.Partial, fences.CheckTimestamp(now.AddMinutes(6)).Status);
        Assert.False(fences.CheckTimestamp(now.AddMinutes(6), now.AddDays(30)).IsAcceptable);
        Assert.Equal(ResultKind.Missing, fences.CheckTimestamp(now.AddHours(-25)).Status);
        Assert.True(fences.CheckTimestamp(now.AddHours(-25), now.AddDays(1)).IsAcceptable);
        Assert.False(fences.CheckTimestamp(now.AddHours(-25), now.AddMinutes(-1)).IsAcceptable);
    }

    [Fact]
    public void A_clock_wound_back_more_than_two_hours_is_refused_also_across_restarts()
    {
        var now = Noon;
        var store = new Store { Cache = new SignedLicenseCache { Payload = Payload } };
        var validator = Validator(store, () => now);
        Assert.True(validator.ValidateCachedPayload("K", Payload));
        now = Noon.AddMinutes(-90);
        // Ninety minutes behind the last seen time is tolerated; three hours behind exceeds the
        // two-hour window and is refused.
        Assert.True(validator.ValidateCachedPayload("K", Payload));
        now = Noon.AddHours(-3);
        Assert.False(validator.ValidateCachedPayload("K", Payload));

        // A new process reads the high-water mark and the backward time from the cache file.
        now = Noon;
        // A stored high-water mark three hours past now counts as the clock having gone back three
        // hours.
        store.Cache = new SignedLicenseCache { Payload = Payload, ClockHighWaterUtc = Noon.AddHours(3) };
        Assert.False(Validator(store, () => now).ValidateCachedPayload("K", Payload));
        // Backward time already recorded in the cache is honoured: 2.5 hours exceeds the window, 1
        // hour does not.
        store.Cache = new SignedLicenseCache { Payload = Payload, ClockBackwardTicks = TimeSpan.FromHours(2.5).Ticks };
        Assert.False(Validator(store, () => now).ValidateCachedPayload("K", Payload));
        store.Cache = new SignedLicenseCache { Payload = Payload, ClockBackwardTicks = TimeSpan.FromHours(1).Ticks };
        Assert.True(Validator(store, () => now).ValidateCachedPayload("K", Payload));
    }

    [Fact]
    public void The_offline_cache_serves_nothing_past_its_end_or_without_a_trusted_signature()
    {
        // Here IsValid2 turns only on CacheValidUntil: a minute ahead passes, a minute gone fails.
        Assert.True(LicenseCaching.LicenseFileCache.IsValid2(new SignedLicenseCache { CacheValidUntil = DateTime.UtcNow.AddMinutes(1) }));
        Assert.False(LicenseCaching.LicenseFileCache.IsValid2(new SignedLicenseCache { CacheValidUntil = DateTime.UtcNow.AddMinutes(-1) }));

        var store = new Store();
        var validator = Validator(store, () => DateTime.UtcNow);
        // With no record stored, CheckLicense returns null rather than a refused result.
        Assert.Null(validator.CheckLicense("K"));

        // A well-formed valid record whose signature no trusted key verifies.
        string payload = "{\"isValid\":true,\"productKey\":\"K\",\"features\":[\"F\"],\"signedAtUtc\":\"" + DateTime.UtcNow.AddHours(-1).ToString("o") + "\"}";
        // Every other field is current: signed an hour ago, key version 1, cache valid for seven
        // more days.
        store.Cache = new SignedLicenseCache
        {
            Payload = payload, Signature = Convert.ToBase64String(new byte[256]), KeyVersion = 1, ProductKey = "K",
            SignedAt = DateTime.UtcNow.AddHours(-1), CacheValidUntil = DateTime.UtcNow.AddDays(7),
        };
        var result = validator.CheckLicense("K");
        // The record is refused outright: not valid, no features carried over from the payload,
        // and GetCacheEntry no longer returns it.
        Assert.False(result!.IsValid);
        Assert.Empty(result.Features);
        Assert.Null(validator.GetCacheEntry("K"));
    }
}
