using System;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>One pool whose coverage a product inherits for the current user (fix 3-R3.2).</summary>
    public sealed record PoolCoverage(string PoolName, PlanTier Tier, DateTime? CoveredUntilUtc);

}
