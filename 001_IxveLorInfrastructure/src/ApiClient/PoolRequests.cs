/*
 * Request bodies that the pool API clients send. They cover client purchase, plan change,
 * proration preview, cancel, resume, pay-now and pending-change cancel, the admin cancel reason,
 * and developer pool create, plan and enable payloads. Each is a plain class with settable
 * properties and no validation. A Guid id the caller does not set stays Guid.Empty.
 */
using System;

namespace IxveLor.Infrastructure.ApiClient
{
    // ============ Client pool subscription requests ============

    public class PoolPurchaseRequest
    {
        public Guid PoolId { get; set; }

        public Guid PoolPlanId { get; set; }

        /// <summary>
        /// "monthly" | "yearly". Default "monthly" (backwards-compat).
        /// FE passes from PoolSelectionContinuationItem.PeriodKey.
        /// </summary>
        public string Period { get; set; } = "monthly";

        public string? ReturnUrl { get; set; }

        public string? IdempotencyKey { get; set; }

        /// <summary>
        /// Nullable, so leaving consent unset is distinct from an explicit false.
        /// </summary>
        public bool? PersonalDataConsentGiven { get; set; }
    }

    public class PoolChangePlanRequest
    {
        public Guid PoolId { get; set; }

        /// <summary>
        /// Unlike the purchase request, this has no Period field; only the target plan is named.
        /// </summary>
        public Guid NewPoolPlanId { get; set; }

        public string? ReturnUrl { get; set; }

        public string? IdempotencyKey { get; set; }

        public bool? PersonalDataConsentGiven { get; set; }
    }

    public class PoolProrationPreviewRequest
    {
        public Guid PoolId { get; set; }
        public Guid NewPoolPlanId { get; set; }
    }

    public class CancelPoolRequest
    {
        public Guid PoolId { get; set; }
        /// <summary>
        /// False unless the caller sets it.
        /// </summary>
        public bool Immediately { get; set; }
        public string? Reason { get; set; }
    }

    public class ResumePoolRequest
    {
        public Guid PoolId { get; set; }
    }

    /// <summary>Payload for POST /api/user/pool-subscription/pay-now.</summary>
    public class PoolPayNowRequest
    {
        public Guid PoolId { get; set; }
    }

    // ============ Admin pool requests ============

    public class AdminCancelPoolSubscriptionRequestDto
    {
        /// <summary>
        /// Defaults to empty; CancelSubscriptionAsync always fills it from its reason argument.
        /// </summary>
        public string Reason { get; set; } = string.Empty;
    }

    public class CancelPendingPoolChangeRequest
    {
        /// <summary>
        /// CancelPendingChangeAsync builds this from its poolId argument.
        /// </summary>
        public Guid PoolId { get; set; }
    }

    // ============ Developer pool requests ============

    public class CreatePoolRequest
    {
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
    }

    public class SetPoolPlanRequest
    {
        /// <summary>
        /// The tier is a string defaulting to "Pro"; either price can be left null.
        /// </summary>
        public string Tier { get; set; } = "Pro";
        public decimal? MonthlyPrice { get; set; }
        public decimal? YearlyPrice { get; set; }
    }

    public class SetPoolEnabledRequest
    {
        /// <summary>
        /// SetPoolEnabledAsync always sets both Enabled and Reason from its arguments, so Reason
        /// can be null.
        /// </summary>
        public bool Enabled { get; set; }
        public string? Reason { get; set; }
    }
}
