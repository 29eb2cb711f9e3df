using IxveLor.Contracts.Licensing;
using IxveLor.Infrastructure.ApiClient;
using Xunit;

namespace IxveLor.Tests.ApiClient;

public class PoolCoverageCheckTests
{
    /// <summary>
    /// A fixed clock keeps the expiry comparisons the same on every run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly Guid Product = Guid.NewGuid();

    private static PoolSubscriptionStatusDto Pool(params (string tier, DateTime? until)[] rows) => new()
    {
        PoolEntitlements = rows.Select(r => new PoolEntitlementClientDto
        {
            ProductId = Product, PlanTier = r.tier, ExpiresAt = r.until, PoolName = "Studio pool",
        }).ToList(),
    };

    [Fact]
    public void A_live_pool_tier_at_or_above_the_purchase_covers_it_and_the_highest_wins()
    {
        // Standard is live for 30 days, Premium never expires and Forever expired yesterday. The
        // expired row is ignored, so coverage is Premium with no end date.
        var status = Pool(("Standard", Now.AddDays(30)), ("Premium", null), ("Forever", Now.AddDays(-1)));

        var coverage = PoolCoverageCheck.FindCovering(status, Product, PlanTier.Standard, Now);

        Assert.NotNull(coverage);
        Assert.Equal(PlanTier.Premium, coverage!.Tier);
        Assert.Null(coverage.CoveredUntilUtc);
    }

    [Fact]
    public void A_lower_expired_or_unparsable_tier_and_a_free_purchase_are_not_covered()
    {
        Assert.Null(PoolCoverageCheck.FindCovering(Pool(("Standard", null)), Product, PlanTier.Premium, Now));
        Assert.Null(PoolCoverageCheck.FindCovering(Pool(("Forever", Now.AddDays(-1))), Product, PlanTier.Standard, Now));
        // A Free purchase is never covered, even by an unparsable "1" row or a Trial row.
        Assert.Null(PoolCoverageCheck.FindCovering(Pool(("1", null), ("Trial", null)), Product, PlanTier.Free, Now));
        // A tier given as a number string is not parsed, so it covers nothing.
        Assert.Null(PoolCoverageCheck.FindCovering(Pool(("1", null)), Product, PlanTier.Standard, Now));
    }
}
