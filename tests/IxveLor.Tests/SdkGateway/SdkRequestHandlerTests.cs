/*
 * Drives SdkRequestHandler.HandleAsync directly, without a pipe, against a server that refuses
 * every verify with PRODUCT_BLOCKED. The code the caller receives depends on its SdkVersion.
 * Version 2.2.0 gets PRODUCT_BLOCKED, 2.1.15 gets DESIRED_STATE_BLOCKED, and 2.1.14 or no version
 * gets PRODUCT_ACCESS_EXPIRED.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.Tests.ApiClient;
using Xunit;

namespace IxveLor.Tests.SdkGateway;

[Collection("Connectivity")]
public class SdkRequestHandlerTests
{
    [Theory]
    [InlineData("2.2.0", "PRODUCT_BLOCKED")]
    [InlineData("2.1.15", "DESIRED_STATE_BLOCKED")]
    [InlineData("2.1.14", "PRODUCT_ACCESS_EXPIRED")]
    [InlineData(null, "PRODUCT_ACCESS_EXPIRED")]
    public async Task BlockedProductRefusal_ReachesEachSdkVersionAsACodeItKnows(string? sdkVersion, string expected)
    {
        using var server = new LoopbackApi().On("POST /api/licensing/verify",
            (_, _) => (403, "{\"code\":\"PRODUCT_BLOCKED\",\"detail\":\"Blocked\"}"));
        var licenseApi = new LicenseApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));
        var cache = new AccountScopedLicenseCache(NullLogger.Instance);
        var gate = new PanelStartupGate();
        gate.MarkSettled();
        var handler = new SdkRequestHandler(cache, null, null, new ProductKeyResolver(licenseApi, cache, NullLogger.Instance),
            null, null, null, null, licenseApi, new PluginConnectionManager(), gate);

        // The request uses the current SdkProtocol.Version, so only the SDK version varies between
        // rows.
        SdkResponse reply = await handler.HandleAsync(new SdkRequest
        {
            RequestType = SdkRequestType.LicenseCheck, ProtocolVersion = SdkProtocol.Version, ProductKey = "PK-B", SdkVersion = sdkVersion,
        });

        Assert.False(reply.IsValid);
        Assert.Equal(expected, reply.ErrorCode);
    }
}
