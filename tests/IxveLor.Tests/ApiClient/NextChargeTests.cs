using IxveLor.Infrastructure.ApiClient;
using Xunit;

namespace IxveLor.Tests.ApiClient;

public class NextChargeTests
{
    private static AccountSubscriptionItemDto Item(string state, DateTime? date, decimal? amount, string name = "")
        => new() { State = state, NextBillingDate = date, NextChargeAmount = amount, Currency = "RUB", Name = name };

    [Fact]
    public void EarliestChargingSubscription_IsTheNextCharge()
    {
        var subscriptions = new AccountSubscriptionsDto
        {
            Items =
            {
                Item("CancelsAtPeriodEnd", new DateTime(2026, 1, 1), 10m, "ends"),
                Item("Active", new DateTime(2026, 3, 1), 30m, "later"),
                Item("Active", null, 5m, "undated"),
                Item("Active", new DateTime(2026, 2, 1), 20m, "next"),
            },
        };

        var picture = NextCharge.From(subscriptions);

        Assert.Equal(NextChargeState.Known, picture.State);
        Assert.Equal(("next", 20m, new DateTime(2026, 2, 1)), (picture.Name, picture.Amount!.Value, picture.DateUtc!.Value));
    }

    [Fact]
    public void NothingRead_IsUnknown_NothingCharging_IsNone_NoAmount_IsUnknown()
    {
        Assert.Equal(NextChargeState.Unknown, NextCharge.From(null).State);
        Assert.Equal(NextChargeState.None, NextCharge.From(new AccountSubscriptionsDto
        {
            Items = { Item("CancelsAtPeriodEnd", new DateTime(2026, 1, 1), 10m) },
        }).State);
        var noAmount = NextCharge.From(new AccountSubscriptionsDto { Items = { Item("Active", new DateTime(2026, 1, 1), null, "a") } });
        Assert.Equal((NextChargeState.Unknown, "a"), (noAmount.State, noAmount.Name));
    }
}
