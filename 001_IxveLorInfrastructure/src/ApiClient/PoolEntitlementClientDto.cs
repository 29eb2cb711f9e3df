using System;
using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// Entitlement from THIS pool (ProductsInPool list).
    /// </summary>
    public class PoolEntitlementClientDto
    {
        /// <summary>
        /// Product entitlement granted by this pool.
        /// </summary>
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;

        /// <summary>Withdrawn products stay claimable in pools.</summary>
        public bool ProductWithdrawnFromSale { get; set; }
        public DateTime? ExpiresAt { get; set; }

        /// <summary>Null when pool coverage is licence-only; true/false when a product record exists.</summary>
        public bool? AvailableForInstall { get; set; }

        /// <summary>Name of the pool providing this entitlement.</summary>
        public string? PoolName { get; set; }

        /// <summary>Tier of the pool plan.</summary>
        public string? PlanTier { get; set; }
    }

    /// <summary>
    /// Entitlement NOT from this pool (personal or higher pool).
    /// </summary>
    public class OtherEntitlementClientDto
    {
        /// <summary>
        /// PlanTier is the shared enum here, unlike the string tier on the pool entitlement.
        /// </summary>
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public PlanTier PlanTier { get; set; }
        public DateTime? ExpiresAt { get; set; }

        /// <summary>"plan" or "pool".</summary>
        public string Source { get; set; } = string.Empty;
    }
}
