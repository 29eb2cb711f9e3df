/*
 * WatchAsync builds the payment window model for an order already confirmed, with seams for the
 * flow, the watcher and a polling token that cancels after the given time. It awaits StartAsync,
 * after which the model is already at Done. Orders sets up a LoopbackApi that always answers the
 * order with one status. The tests check the result for each ended status, the timeout path and
 * the licence cache after a paid product.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Logging;
using IxveLor.Tests.ApiClient;
using Syberio.Commands.User.Billing;
using Xunit;

namespace IxveLor.Tests.UserPanel;

// The payment window's wait for an order whose payment page is open, joined as PaymentDialog.Show joins it:
// PaymentWindowModel over PaymentFlowService, watched by PaymentStatusWatcher.ForPaymentWindow over the payment
// client; the payment server answers the order's status. The licence cache is process-wide, hence the collection.
[Collection("Connectivity")]
public class PaymentStatusWatcherTests
{
    private static async Task<PaymentWindowModel> WatchAsync(LoopbackApi server, Guid orderId, TimeSpan timeLimit)
    {
        // Stops the payment page from opening in a browser. The connectivity monitor is reset
        // before each watch.
        Environment.SetEnvironmentVariable("IXVELOR_TEST_SKIP_OPEN_BROWSER", "1");
        ConnectivityMonitor.Instance.Reset();
        var payments = new PaymentApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));
        var model = new PaymentWindowModel(
            new PaymentWindowRequest { ConfirmedPayment = PaymentFlowResult.Success(orderId, "https://pay.example/confirm") },
            new PaymentWindowSeams
            {
                Flow = new PaymentFlowService(payments),
                CreateWatcher = () => PaymentStatusWatcher.ForPaymentWindow(payments),
                CreatePollingCts = () => new CancellationTokenSource(timeLimit),
            });
        await model.StartAsync();
        return model;
    }

    private static LoopbackApi Orders(Guid orderId, string status) => new LoopbackApi()
        .On($"GET /api/billing/orders/{orderId}", (_, _) => (200, $"{{\"orderId\":\"{orderId}\",\"status\":\"{status}\",\"amount\":990}}"));

    /// <summary>
    /// Each final status ends the wait with its own result, and a cancelled order counts as not
    /// paid.
    /// </summary>
    [Theory]
    [InlineData("completed", PaymentResultKind.Completed)]
    [InlineData("failed", PaymentResultKind.Failed)]
    [InlineData("cancelled", PaymentResultKind.NotPaid)]
    public async Task EndedOrder_StopsTheWaitWithItsResult(string status, PaymentResultKind expected)
    {
        var orderId = Guid.NewGuid();
        using var server = Orders(orderId, status);

        var model = await WatchAsync(server, orderId, TimeSpan.FromSeconds(30));

        Assert.Equal((PaymentStep.Done, expected), (model.Step, model.Result));
        Assert.Null(model.Problem);
        // A final status on the first poll means the order is asked for only once.
        Assert.Single(server.Log);
    }

    [Fact]
    public async Task OrderStillPending_AtTheTimeLimit_EndsAsAProblemWithTheLastStatus()
    {
        var orderId = Guid.NewGuid();
        using var server = Orders(orderId, "pending");

        // With a 500 ms limit and an order that stays pending, the wait ends as a problem that
        // keeps the last status seen. The order is also no longer recorded as waited on by a
        // window.
        var model = await WatchAsync(server, orderId, TimeSpan.FromMilliseconds(500));

        Assert.Equal((PaymentStep.Done, PaymentResultKind.Problem), (model.Step, model.Result));
        Assert.NotNull(model.Problem);
        Assert.Equal("pending", model.LastStatus?.Status);
        Assert.False(PaymentWaits.IsWaitedByAWindow(orderId));
    }

    [Fact]
    public async Task CompletedProductOrder_DropsThatProductsLicenceOnly()
    {
        var (paid, other, orderId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using var server = new LoopbackApi().On($"GET /api/billing/orders/{orderId}",
            (_, _) => (200, $"{{\"orderId\":\"{orderId}\",\"status\":\"completed\",\"productId\":\"{paid}\"}}"));
        // Two leases, one for the paid product and one for another product.
        var cache = new AccountScopedLicenseCache(NullLogger.Instance, Guid.NewGuid());
        cache.CacheLease(new CachedLeaseInfo { LicenseId = Guid.NewGuid(), ProductId = paid, ProductKey = "PK-PAID" });
        cache.CacheLease(new CachedLeaseInfo { LicenseId = Guid.NewGuid(), ProductId = other, ProductKey = "PK-OTHER" });
        var licenseApi = new LicenseApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));
        // Wires the invalidator to this cache. When the completed order carries productId, only
        // that product's lease is removed.
        LicenseCacheInvalidator.Initialize(new ProductKeyResolver(licenseApi, cache, NullLogger.Instance), cache, NullLogger.Instance);

        var model = await WatchAsync(server, orderId, TimeSpan.FromSeconds(30));

        Assert.Equal(PaymentResultKind.Completed, model.Result);
        Assert.Equal(new[] { "PK-OTHER" }, cache.GetAllCachedLeases().Select(l => l.ProductKey));
    }
}
