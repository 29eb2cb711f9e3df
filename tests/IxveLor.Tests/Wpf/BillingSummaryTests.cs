/*
 * Tests show how BillingSummary.Next picks the next charge between a pool subscription and a
 * product subscription, and which plan and period it prices that charge by. Pool builds an active
 * yearly pool on the Pro plan, offering Pro and Team.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Wpf.ViewModels;
using Xunit;

namespace IxveLor.Tests.Wpf;

public class BillingSummaryTests
{
    private static readonly Guid Current = Guid.NewGuid();

    /// <summary>
    /// The period is "yearly", so charges are priced from YearlyPrice: Pro 100, Team 200.
    /// </summary>
    private static PoolSubscriptionStatusDto Pool(DateTime next, string? pendingTier = null, DateTime? pendingAt = null) => new()
    {
        HasActiveSubscription = true, PoolName = "pool", PoolPlanId = Current, Period = "yearly", NextBillingDate = next,
        PendingPlanTier = pendingTier, PendingPlanEffectiveAt = pendingAt,
        AvailablePlans =
        {
            new PoolPlanClientDto { Id = Current, PlanTier = "Pro", MonthlyPrice = 10m, YearlyPrice = 100m },
            new PoolPlanClientDto { Id = Guid.NewGuid(), PlanTier = "Team", MonthlyPrice = 20m, YearlyPrice = 200m },
        },
    };

    [Fact]
    public void PoolCharge_IsPricedForItsWirePeriod_AndByAPendingPlanDueBeforeIt()
    {
        var next = new DateTime(2026, 3, 1);
        var product = new UserSubscriptionDto { IsPaid = true, SubscriptionId = Guid.NewGuid(), NextBillingDate = next.AddDays(1), Price = 5m, Currency = "RUB", PlanName = "plan" };

        // The pool bills on next and the product a day later, so the pool's charge comes first:
        // Pro's yearly 100 under the pool's name.
        Assert.Equal((next, (decimal?)100m, "pool"), Summary(BillingSummary.Next(Pool(next), product)));
        // A pending tier effective on the billing date reprices the charge to Team's 200, and
        // "team" matches the plan tier "Team" regardless of case.
        Assert.Equal((decimal?)200m, BillingSummary.Next(Pool(next, "team", next), product).Amount);
        // A pending change that takes effect after the billing date leaves the current 100. A null
        // product subscription is accepted.
        Assert.Equal((decimal?)100m, BillingSummary.Next(Pool(next, "Team", next.AddDays(1)), null).Amount);
    }

    private static (DateTime, decimal?, string) Summary(IxveLor.Infrastructure.Wpf.ViewModels.NextCharge c) => (c.DateUtc, c.Amount, c.Name);
}
