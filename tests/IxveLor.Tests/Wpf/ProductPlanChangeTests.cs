/*
 * The test server is a LoopbackApi that answers fixed JSON for subscription status, the
 * subscriptions list, licences, the product's plans, the prorate preview and the plan change. The
 * POST routes can record the request bodies they receive. ConnectivityMonitor is a singleton, so
 * each test resets it, and the "Connectivity" collection keeps these tests from running in
 * parallel with others that use it.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Wpf.ViewModels;
using IxveLor.Tests.ApiClient;
using Xunit;

namespace IxveLor.Tests.Wpf;

// A product subscription's plan change as the panel joins it: the Billing page's ProductSubscriptionsViewModel
// (cards, options from the catalogue) and the product card's ProductPlanChangeFlow over ProductSubscriptionViewModel.
// The server holds a Premium subscription of one product whose catalogue sells Standard, Premium and Forever by
// subscription (Forever monthly only), a perpetual plan and a free one.
[Collection("Connectivity")]
public class ProductPlanChangeTests
{
    /// <summary>
    /// The ids are fresh for each run and shared between the JSON the server sends and the
    /// assertions.
    /// </summary>
    private static readonly Guid Product = Guid.NewGuid();
    private static readonly Guid Standard = Guid.NewGuid(), Premium = Guid.NewGuid(), Forever = Guid.NewGuid();

    /// <summary>
    /// A null price is written as a JSON null, so a plan can lack a monthly or a yearly price.
    /// </summary>
    private static string Plan(Guid id, string name, string tier, string model, string? monthly, string? yearly) =>
        $"{{\"planId\":\"{id}\",\"name\":\"{name}\",\"planTier\":\"{tier}\",\"billingModel\":\"{model}\",\"monthlyPrice\":{monthly ?? "null"},\"yearlyPrice\":{yearly ?? "null"},\"currency\":\"RUB\"}}";

    /// <summary>
    /// The period argument fills both the status and the list, so the card's prices follow it.
    /// Standard's billing model is lowercase, yet the first test still expects it offered. The free
    /// plan and the perpetual "Boxed" plan never appear among the card's options.
    /// </summary>
    private static LoopbackApi Server(string period, List<string>? posted = null) => new LoopbackApi()
        .On("GET /api/user/subscriptions/status", (_, _) => (200,
            $"{{\"subscriptionId\":\"{Guid.NewGuid()}\",\"planId\":\"{Premium}\",\"isActive\":true,\"isPaid\":true,\"period\":\"{period}\",\"subscriptionCount\":1}}"))
        .On("GET /api/user/subscriptions", (_, _) => (200,
            $"{{\"items\":[{{\"subscriptionId\":\"{Guid.NewGuid()}\",\"subjectId\":\"{Product}\",\"kind\":\"Subscription\",\"name\":\"Walls\",\"planTier\":\"Premium\",\"state\":\"Active\",\"period\":\"{period}\",\"currentPeriodEnd\":\"2030-01-01T00:00:00Z\"}}]}}"))
        .On("GET /api/user/licenses", (_, _) => (200, $"[{{\"licenseId\":\"{Guid.NewGuid()}\",\"productId\":\"{Product}\",\"planId\":\"{Premium}\"}}]"))
        .On($"GET /api/catalog/products/{Product}/plans", (_, _) => (200, "[" + string.Join(",",
            Plan(Guid.NewGuid(), "Free", "Free", "Free", "0", "0"),
            Plan(Forever, "Forever", "Forever", "Subscription", "300", null),
            Plan(Premium, "Premium", "Premium", "Subscription", "200", "2000"),
            Plan(Guid.NewGuid(), "Boxed", "Forever", "Perpetual", null, null),
            Plan(Standard, "Standard", "Standard", "subscription", "100", "1000")) + "]"))
        .On("POST /api/user/subscriptions/prorate-preview", (_, body) => { posted?.Add(body); return (200, "{\"amountDue\":100,\"currency\":\"RUB\"}"); })
        .On("POST /api/user/subscriptions/change", (_, body) => { posted?.Add(body); return (200,
            "{\"success\":true,\"requiresPayment\":true,\"orderId\":\"" + Guid.NewGuid() + "\",\"amount\":100,\"paymentUrl\":\"https://pay.example/order\"}"); });

    private static IxveLorApiClient Api(LoopbackApi server) => new(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 });

    /// <summary>
    /// Month rows take monthly prices and Year rows take yearly prices. Forever has no yearly
    /// price, so under Year it is null and cannot be chosen.
    /// </summary>
    [Theory]
    [InlineData("Month", 100, 200, 300)]
    [InlineData("Year", 1000, 2000, null)]
    public async Task BillingCard_OffersUpgradeAndDowngrade_PricedForTheSubscriptionsPeriod(string period, int standard, int premium, int? forever)
    {
        ConnectivityMonitor.Instance.Reset();
        using var server = Server(period);
        var catalog = new CatalogApiClient(Api(server));
        var vm = new ProductSubscriptionsViewModel(new SubscriptionApiClient(Api(server)))
        {
            // The view model asks this delegate for options by product id, tier and billing
            // period. Loading plans from the catalogue stays outside the view model.
            IsAccountOwner = () => true,
            PlanOptionsSource = (productId, tier, billingPeriod, ct) => ProductPlanChangeOptions.LoadForProductAsync(catalog, productId, tier, billingPeriod, ct),
        };

        await vm.LoadAsync();

        var card = Assert.Single(vm.Subscriptions);
        // Options keep catalogue order less the dropped plans. Premium is marked current and is
        // not offered as a change.
        Assert.Equal(
            new (string, decimal?, string, bool, bool)[]
            {
                ("Standard", standard, period, false, true),
                ("Premium", premium, period, true, false),
                ("Forever", forever, period, false, forever != null),
            },
            card.AvailablePlans.Select(p => (p.Name, p.PeriodPrice, p.Period, p.IsCurrent, p.IsChangeable)));
        Assert.True(card.ShowChangePlan);
    }

    [Fact]
    public async Task ProductCardUpgrade_PreviewsAndAsksForPayment_AsAnOffer()
    {
        ConnectivityMonitor.Instance.Reset();
        var posted = new List<string>();
        using var server = Server("Month", posted);
        var licenses = new LicenseApiClient(Api(server));
        var catalog = new CatalogApiClient(Api(server));
        var vm = new ProductSubscriptionViewModel(new SubscriptionApiClient(Api(server))) { IsAccountOwner = () => true };
        // The source reads vm.Status when called, so it has to be set after vm exists; it takes
        // the current plan and period from it.
        vm.PlanOptionsSource = ct => ProductPlanChangeOptions.LoadAsync(licenses, catalog, vm.Status?.PlanId, vm.Status?.Period, ct);
        string? confirmed = null;

        // The callback receives the model with the pending plan's name. Returning true lets the
        // flow go on to request the change.
        var result = await ProductPlanChangeFlow.RunAsync(vm, Premium, Forever, model => { confirmed = model.PendingPlanName; return true; });

        Assert.Equal(ProductPlanChangeOutcome.Offer, result.Outcome);
        Assert.Equal((100m, "https://pay.example/order"), (result.Payment!.Amount, result.Payment.PaymentUrl));
        Assert.Equal("Forever", confirmed);
        // Two bodies are posted, the preview and the change. Each carries Forever's id and the
        // subscription's "Month" period.
        Assert.Equal(2, posted.Count);
        Assert.All(posted, body => Assert.Contains($"\"{Forever}\"", body));
        Assert.All(posted, body => Assert.Contains("\"Month\"", body));
    }
}
