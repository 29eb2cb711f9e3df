/*
 * Plain data shapes that the pool API clients deserialize from backend responses. They cover a
 * pool with its plans, products and optional stats, a paged page of admin subscription rows, and
 * result envelopes for pool operations and admin cancels. PoolDto nests the plan, product and
 * stats types, and PagedPoolSubscriptionsDto nests the list-item type. They hold no logic. Strings
 * and lists that are not nullable start as empty values or fixed defaults, so a field missing from
 * the payload does not leave a null. Status and tier values are carried as strings, not enums.
 */
using System;
using System.Collections.Generic;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// Response DTO for a pool from the backend API.
    /// </summary>
    public class PoolDto
    {
        public Guid Id { get; set; }
        public Guid StudioId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// When the payload has no status, this reads "Draft".
        /// </summary>
        public string Status { get; set; } = "Draft";
        public List<PoolPlanClientDto> Plans { get; set; } = new();
        public List<PoolProductClientDto> Products { get; set; } = new();
        /// <summary>
        /// Stats can be null, so code reading a pool must handle one that comes without statistics.
        /// </summary>
        public PoolStatsClientDto? Stats { get; set; }
    }

    public class PoolStatsClientDto
    {
        public int Subscribers { get; set; }
        public List<PoolPlanSubscribersClientDto> ByPlan { get; set; } = new();
        /// <summary>
        /// Both 30-day figures are nullable, so "not reported" stays distinct from zero.
        /// </summary>
        public decimal? Revenue30d { get; set; }
        public decimal? Churn30d { get; set; }
        public bool ChurnIsApproximate { get; set; }
    }

    public class PoolPlanSubscribersClientDto
    {
        public Guid PoolPlanId { get; set; }
        /// <summary>
        /// A missing tier reads "Unknown", not an empty string.
        /// </summary>
        public string PlanTier { get; set; } = "Unknown";
        public int Subscribers { get; set; }
    }

    public class PoolProductClientDto
    {
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
    }

    /// <summary>Admin sub-list item for pool subscriptions.</summary>
    public class AdminPoolSubscriptionListItem
    {
        public Guid SubscriptionId { get; set; }
        public Guid AccountId { get; set; }
        public Guid PoolId { get; set; }
        public string PlanTier { get; set; } = string.Empty;
        public string Period { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// The current period end is always present, while the next billing date can be absent.
        /// </summary>
        public DateTime CurrentPeriodEnd { get; set; }
        public DateTime? NextBillingDate { get; set; }
        public bool CancelAtPeriodEnd { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class PagedPoolSubscriptionsDto
    {
        public List<AdminPoolSubscriptionListItem> Items { get; set; } = new();
        /// <summary>
        /// These paging values are taken from the response as they are; nothing here works out
        /// TotalPages from TotalCount and PageSize.
        /// </summary>
        public int TotalCount { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
    }

    /// <summary>
    /// Universal result envelope for pool operations (developer/client side).
    /// Supports both success and error states.
    /// </summary>
    public class PoolOperationResultDto
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Code { get; set; }
        /// <summary>
        /// Nullable, so a response that leaves out this count stays distinct from one that reports
        /// zero.
        /// </summary>
        public int? SubscriptionsMarkedForCancellation { get; set; }
    }

    // ============ Admin pool response models ============

    public class AdminCancelPoolSubscriptionResponseDto
    {
        public bool Success { get; set; }
        /// <summary>
        /// The subscription id can be null, while the account and pool ids cannot.
        /// </summary>
        public Guid? PoolSubscriptionId { get; set; }
        public Guid AccountId { get; set; }
        public Guid PoolId { get; set; }
        /// <summary>
        /// The outcome is a free-form string and defaults to empty.
        /// </summary>
        public string Outcome { get; set; } = string.Empty;
        public bool CancelAtPeriodEnd { get; set; }
        public DateTime? CurrentPeriodEnd { get; set; }
    }
}
