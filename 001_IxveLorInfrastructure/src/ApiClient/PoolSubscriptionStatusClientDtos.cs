using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// Client response for GET /api/user/pool-subscription.
    /// </summary>
    public class PoolSubscriptionStatusDto
    {
        /// <summary>True if the account has at least one active pool subscription.</summary>
        public bool HasActiveSubscription { get; set; }

        /// <summary>Backward-compat: top pool by priority (homepage banner entry).</summary>
        public Guid? PoolId { get; set; }
        /// <summary>
        /// Set together with PoolId for the same top-priority pool; both stay null when there is no
        /// subscription.
        /// </summary>
        public Guid? PoolPlanId { get; set; }

        /// <summary>Name of the top pool by priority (for display).</summary>
        public string? PoolName { get; set; }

        // Tier info
        public string? PlanTier { get; set; }
        /// <summary>
        /// Kept as a string as the server sends it, for example "monthly" or "yearly".
        /// </summary>
        public string? Period { get; set; }

        // Dates
        public DateTime? CurrentPeriodStart { get; set; }
        public DateTime? CurrentPeriodEnd { get; set; }
        public DateTime? NextBillingDate { get; set; }
        public bool CancelAtPeriodEnd { get; set; }

        /// <summary>Pending tier change at period end (Downgrade/Upgrade).</summary>
        public string? PendingPlanTier { get; set; }
        /// <summary>
        /// Only meaningful when PendingPlanTier is set.
        /// </summary>
        public DateTime? PendingPlanEffectiveAt { get; set; }

        /// <summary>
        /// Nullable, so an absent field is kept apart from an explicit false.
        /// </summary>
        public bool? HasSavedPaymentMethod { get; set; }

        /// <summary>
        /// True when the account has an active recurring payment method. The
        /// Subscription page uses this — NOT <see cref="HasSavedPaymentMethod"/>,
        /// which the subscription-renewal charge also sets — to decide whether to
        /// offer "Disable autopay" (and hide the redundant "Use new card").
        /// </summary>
        public bool? AccountHasSavedPaymentMethod { get; set; }

        // Grace period
        public string? Status { get; set; }
        /// <summary>
        /// Grace-period fields; GracePeriodEnd is meaningful only while IsInGracePeriod is true.
        /// </summary>
        public bool IsInGracePeriod { get; set; }
        public DateTime? GracePeriodEnd { get; set; }

        public int? SubscriptionCount { get; set; }

        /// <summary>
        /// These lists start empty, so a response that omits them never leaves them null.
        /// </summary>
        public List<PoolPlanClientDto> AvailablePlans { get; set; } = new();

        /// <summary>Entitlements from THIS pool (ProductsInPool lists).</summary>
        public List<PoolEntitlementClientDto> PoolEntitlements { get; set; } = new();

        /// <summary>Entitlements from personal subs / higher pools.</summary>
        public List<OtherEntitlementClientDto> OtherEntitlements { get; set; } = new();
    }

    /// <summary>
    /// Item in /api/user/pool-subscription/covered-products response.
    /// </summary>
    public class PoolCoveredProductClientDto
    {
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
    }
}
