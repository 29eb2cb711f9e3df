/*
 * Tests ProductKeyResolver against a licence server that is either unreachable or refuses.
 * Offline, it serves only a lease whose signed verdict is valid and whose offline horizon is still
 * ahead. A refusal from the server removes the lease cached earlier for that key.
 */
using IxveLor.Contracts.Licensing;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Logging;
using IxveLor.Tests.ApiClient;
using Xunit;

namespace IxveLor.Tests.SdkGateway;

[Collection("Connectivity")]
public class ProductKeyResolverTests
{
    /// <summary>
    /// One instant is shared by the leases' horizons and the resolver's utcNow, so "a minute ago"
    /// stays in the past for the whole test.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;

    /// <summary>
    /// With signedValid false, both the payload and SignedIsValid say invalid, and the lease is
    /// marked as stored from a refusal.
    /// </summary>
    private static CachedLeaseInfo Lease(string productKey, DateTime? offlineUntil, bool signedValid = true) => new()
    {
        LicenseId = Guid.NewGuid(),
        ProductKey = productKey,
        SignedPayload = "{\"isValid\":" + (signedValid ? "true" : "false") + "}",
        Signature = "c2ln",
        SignedIsValid = signedValid,
        FromRefusal = !signedValid,
        OfflineModeExpiresAt = offlineUntil,
    };

    [Fact]
    public async Task ServerUnreachable_OnlyASignedValidLeaseInsideItsOfflineHorizonIsServed()
    {
        var cache = new AccountScopedLicenseCache(NullLogger.Instance);
        cache.CacheLease(Lease("PK-OPEN", Now.AddDays(1)));
        cache.CacheLease(Lease("PK-PAST", Now.AddMinutes(-1)));
        cache.CacheLease(Lease("PK-REFUSED", Now.AddDays(1), signedValid: false));
        var closed = $"http://127.0.0.1:{LoopbackApi.FreePort()}";
        var resolver = new ProductKeyResolver(
            new LicenseApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = closed, TimeoutSeconds = 5 })),
            cache, NullLogger.Instance, utcNow: () => Now);

        LicenseVerdict open = await resolver.ResolveAsync(new LicenseVerifyRequest { ProductKey = "PK-OPEN" });
        Assert.True(open.IsValid);
        Assert.True(open.IsOffline);
        Assert.Equal(VerdictOrigin.Lease, open.Origin);

        // A lapsed horizon, a stored refusal and a key with no lease all end as NetworkError
        // rather than a served lease.
        foreach (string key in new[] { "PK-PAST", "PK-REFUSED", "PK-NONE" })
        {
            LicenseVerdict refused = await resolver.ResolveAsync(new LicenseVerifyRequest { ProductKey = key });
            Assert.False(refused.IsValid);
            Assert.Equal(LicenseCheckStatus.NetworkError, refused.Status);
        }
    }

    [Fact]
    public async Task ServerRefusal_DropsTheLeaseCachedBeforeIt()
    {
        using var server = new LoopbackApi().On("POST /api/licensing/verify",
            (_, _) => (403, "{\"code\":\"LICENSE_EXPIRED\",\"detail\":\"Expired\"}"));
        var cache = new AccountScopedLicenseCache(NullLogger.Instance);
        cache.CacheLease(Lease("PK-1", Now.AddDays(1)));
        var resolver = new ProductKeyResolver(
            new LicenseApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 })),
            cache, NullLogger.Instance);

        LicenseVerdict verdict = await resolver.ResolveAsync(new LicenseVerifyRequest { ProductKey = "PK-1" });

        Assert.False(verdict.IsValid);
        Assert.Equal("LICENSE_EXPIRED", verdict.ErrorCode);
        // The lease that would have answered offline is gone after the 403.
        Assert.Null(cache.GetCachedLeaseByProductKey("PK-1"));
    }
}
