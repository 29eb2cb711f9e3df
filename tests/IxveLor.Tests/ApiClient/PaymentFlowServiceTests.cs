using IxveLor.Infrastructure.ApiClient;
using Xunit;

namespace IxveLor.Tests.ApiClient;

// The purchase step "Pay" as the payment window drives it: PaymentFlowService over PaymentApiClient.
[Collection("Connectivity")]
public class PaymentFlowServiceTests
{
    /// <summary>
    /// Each call builds a fresh client chain, so no state carries over from one PayAsync to the
    /// next.
    /// </summary>
    private static PaymentFlowService Flow(LoopbackApi server)
        => new(new PaymentApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 })));

    /// <summary>
    /// The server's amount is compared against the amount passed to PayAsync.
    /// </summary>
    private static string Status(decimal amount) => $"{{\"status\":\"pending\",\"amount\":{amount},\"currency\":\"RUB\"}}";

    [Fact]
    public async Task Pay_InitiatesAndOpensOnlyAnHttpsConfirmationLink()
    {
        var orderId = Guid.NewGuid();
        // This keeps the flow from launching a browser when it reaches an https link.
        Environment.SetEnvironmentVariable("IXVELOR_TEST_SKIP_OPEN_BROWSER", "1");
        // The link starts as plain http. The flow must refuse to open it and fail at OpenBrowser,
        // even though initiate succeeded.
        var confirmation = "http://pay.example/confirm";
        string? initiateBody = null;
        using var server = new LoopbackApi()
            .On($"GET /api/billing/orders/{orderId}", (_, _) => (200, Status(990m)))
            .On($"POST /api/billing/orders/{orderId}/initiate", (_, body) => { initiateBody = body; return (200, $"{{\"confirmationUrl\":\"{confirmation}\"}}"); });

        var plainHttp = await Flow(server).PayAsync(orderId, 990m, personalDataConsentGiven: true);
        Assert.Equal((PaymentFlowService.BrowserLaunchFailedCode, PaymentFlowStage.OpenBrowser), (plainHttp.ErrorCode, plainHttp.Stage));
        Assert.Contains("\"personalDataConsentGiven\":true", initiateBody);

        // The handler reads this captured variable on every request, so changing it here changes
        // the next response.
        confirmation = "https://pay.example/confirm";
        var secure = await Flow(server).PayAsync(orderId, 990m, personalDataConsentGiven: true);
        Assert.True(secure.IsSuccess);
        Assert.Null(secure.ErrorCode);
        Assert.Equal(confirmation, secure.ConfirmationUrl);
    }

    [Fact]
    public async Task Pay_StopsWhenTheServerAmountChanged()
    {
        var orderId = Guid.NewGuid();
        using var server = new LoopbackApi().On($"GET /api/billing/orders/{orderId}", (_, _) => (200, Status(1200m)));

        // The server says 1200 while the caller expects 990, so the flow stops and returns the
        // server's amount.
        var result = await Flow(server).PayAsync(orderId, 990m, personalDataConsentGiven: true);

        Assert.Equal((PaymentFlowService.AmountChangedCode, 1200m), (result.ErrorCode, result.Amount));
        // No initiate request may be sent once the amounts differ.
        Assert.DoesNotContain(server.Log, l => l.Contains("/initiate"));
    }
}
