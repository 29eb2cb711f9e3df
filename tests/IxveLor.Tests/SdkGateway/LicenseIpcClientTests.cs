/*
 * Runs a real SdkGatewayService on a unique pipe with two cached leases and a LoopbackApi that has
 * no routes, then asks LicenseIpcClient to invalidate one product by id. Only the paid product's
 * lease may go. The server log must stay empty, showing the gateway settled the refresh without a
 * licence call.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.Tests.ApiClient;
using Xunit;

namespace IxveLor.Tests.SdkGateway;

// The panel's own request on the gateway pipe after a payment: LicenseIpcClient sends Refresh with the product's
// id, and the gateway drops that product from the licence cache (LicenseCacheInvalidator) before it answers.
[Collection("Connectivity")]
public sealed class LicenseIpcClientTests
{
    [Fact]
    public async Task RefreshByProductId_DropsThatProductFromTheGatewayCacheOnly()
    {
        var (paid, other) = (Guid.NewGuid(), Guid.NewGuid());
        var pipe = "ixvelor-test-" + Guid.NewGuid().ToString("N")[..12];
        using var server = new LoopbackApi();
        var licenseApi = new LicenseApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));
        // Two leases for different products let the test tell a targeted removal from a cleared
        // cache.
        var cache = new AccountScopedLicenseCache(NullLogger.Instance, Guid.NewGuid());
        cache.CacheLease(new CachedLeaseInfo { LicenseId = Guid.NewGuid(), ProductId = paid, ProductKey = "PK-PAID" });
        cache.CacheLease(new CachedLeaseInfo { LicenseId = Guid.NewGuid(), ProductId = other, ProductKey = "PK-OTHER" });
        var resolver = new ProductKeyResolver(licenseApi, cache, NullLogger.Instance);
        // LicenseCacheInvalidator is set up statically with the same resolver and cache the
        // handler uses, before the gateway starts taking requests.
        LicenseCacheInvalidator.Initialize(resolver, cache, NullLogger.Instance);
        var gate = new PanelStartupGate();
        gate.MarkSettled();
        using var gateway = new SdkGatewayService(
            new SdkRequestHandler(cache, null, null, resolver, null, null, null, null, licenseApi, new PluginConnectionManager(), gate),
            pipe, ownerRecordDirectory: Path.Combine(TestDataDirectory.Root, "runtime"));
        gateway.Start();
        try
        {
            using var client = new LicenseIpcClient(pipe);
            await client.InvalidateCacheByProductIdAsync(paid);

            Assert.Equal(new[] { "PK-OTHER" }, cache.GetAllCachedLeases().Select(l => l.ProductKey));
            Assert.Empty(server.Log);
        }
        finally
        {
            // Stopping in finally frees the pipe name even when an assertion fails.
            await gateway.StopAsync();
        }
    }
}
