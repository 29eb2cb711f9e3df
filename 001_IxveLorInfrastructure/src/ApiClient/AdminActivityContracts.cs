/*
 * Data contracts for the admin activity responses, each property bound to a camel-case JSON key
 * through JsonPropertyName. AdminActivitySummary carries aggregate user counts together with the
 * UTC starting points they were counted from. AdminUserActivity carries one user's detail and
 * nests the item classes below, either as lists or as a single object. The classes hold no logic.
 * Their list and object properties start non-null, so a response that leaves a key out still
 * yields an empty value, but an explicit JSON null replaces it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// Counts are plain ints with no range checks. The Since* timestamps sit beside the Active* and
    /// NewWeek counts, so a caller can label each count with the window it was measured over.
    /// </summary>
    public sealed class AdminActivitySummary
    {
        /// <summary>
        /// The Kind of the parsed DateTime follows the offset in the JSON string, not the Utc
        /// suffix in the name; a value without an offset comes back Unspecified.
        /// </summary>
        [JsonPropertyName("generatedAtUtc")]
        public DateTime GeneratedAtUtc { get; set; }

        [JsonPropertyName("sinceDayUtc")]
        public DateTime SinceDayUtc { get; set; }

        [JsonPropertyName("sinceWeekUtc")]
        public DateTime SinceWeekUtc { get; set; }

        [JsonPropertyName("sinceMonthUtc")]
        public DateTime SinceMonthUtc { get; set; }

        [JsonPropertyName("activeToday")]
        public int ActiveToday { get; set; }

        [JsonPropertyName("activeWeek")]
        public int ActiveWeek { get; set; }

        [JsonPropertyName("activeMonth")]
        public int ActiveMonth { get; set; }

        [JsonPropertyName("newWeek")]
        public int NewWeek { get; set; }

        [JsonPropertyName("dormant")]
        public int Dormant { get; set; }

        [JsonPropertyName("totalUsers")]
        public int TotalUsers { get; set; }
    }

    /// <summary>
    /// One user's activity detail. Nullable timestamps stay null when the JSON value is null or
    /// missing, so a view can tell a missing time apart from DateTime.MinValue.
    /// </summary>
    public sealed class AdminUserActivity
    {
        [JsonPropertyName("userId")]
        public Guid UserId { get; set; }

        [JsonPropertyName("generatedAtUtc")]
        public DateTime GeneratedAtUtc { get; set; }

        [JsonPropertyName("lastLoginAt")]
        public DateTime? LastLoginAt { get; set; }

        [JsonPropertyName("lastPanelActivityAt")]
        public DateTime? LastPanelActivityAt { get; set; }

        [JsonPropertyName("twoFactorEnabled")]
        public bool TwoFactorEnabled { get; set; }

        [JsonPropertyName("activeDaysLast7")]
        public int ActiveDaysLast7 { get; set; }

        [JsonPropertyName("activeDaysLast30")]
        public int ActiveDaysLast30 { get; set; }

        /// <summary>
        /// This string has no initializer, so it is null when the key is absent, unlike ProductName
        /// in UserProductUsageItem, which starts empty.
        /// </summary>
        [JsonPropertyName("latestPanelVersion")]
        public string LatestPanelVersion { get; set; }

        [JsonPropertyName("machinesTotal")]
        public int MachinesTotal { get; set; }

        [JsonPropertyName("lastLeaseRenewalAt")]
        public DateTime? LastLeaseRenewalAt { get; set; }

        [JsonPropertyName("lastSessionHeartbeatAt")]
        public DateTime? LastSessionHeartbeatAt { get; set; }

        [JsonPropertyName("recentDeviceLogins")]
        public List<UserDeviceLoginItem> RecentDeviceLogins { get; set; } = new List<UserDeviceLoginItem>();

        [JsonPropertyName("machines")]
        public List<UserMachineActivityItem> Machines { get; set; } = new List<UserMachineActivityItem>();

        [JsonPropertyName("productUsage")]
        public List<UserProductUsageItem> ProductUsage { get; set; } = new List<UserProductUsageItem>();

        /// <summary>
        /// A single object rather than a list. It is initialized so Installations.Attempts can be
        /// read without a null check when the key is omitted.
        /// </summary>
        [JsonPropertyName("installations")]
        public UserInstallationsItem Installations { get; set; } = new UserInstallationsItem();

        [JsonPropertyName("telemetry7d")]
        public List<UserTelemetryTypeCountItem> Telemetry7d { get; set; } = new List<UserTelemetryTypeCountItem>();

        [JsonPropertyName("openIncidents")]
        public List<UserIncidentItem> OpenIncidents { get; set; } = new List<UserIncidentItem>();

        [JsonPropertyName("recentOrders")]
        public List<UserOrderItem> RecentOrders { get; set; } = new List<UserOrderItem>();

        [JsonPropertyName("subscriptions")]
        public List<UserActivitySubscriptionItem> Subscriptions { get; set; } = new List<UserActivitySubscriptionItem>();

        [JsonPropertyName("favoritesCount")]
        public int FavoritesCount { get; set; }

        [JsonPropertyName("reviewsCount")]
        public int ReviewsCount { get; set; }

        [JsonPropertyName("openTickets")]
        public List<UserTicketItem> OpenTickets { get; set; } = new List<UserTicketItem>();
    }

    /// <summary>
    /// One login entry. IpHashShort holds whatever string the server sends; no hashing happens in
    /// this class.
    /// </summary>
    public sealed class UserDeviceLoginItem
    {
        [JsonPropertyName("loginAt")]
        public DateTime LoginAt { get; set; }

        [JsonPropertyName("ipHashShort")]
        public string IpHashShort { get; set; }

        [JsonPropertyName("userAgent")]
        public string UserAgent { get; set; }
    }

    /// <summary>
    /// One registered machine. A flag whose key is missing reads as false, and a missing LastSeenAt
    /// reads as null.
    /// </summary>
    public sealed class UserMachineActivityItem
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("operatingSystem")]
        public string OperatingSystem { get; set; }

        [JsonPropertyName("registeredAt")]
        public DateTime RegisteredAt { get; set; }

        [JsonPropertyName("lastSeenAt")]
        public DateTime? LastSeenAt { get; set; }

        [JsonPropertyName("lastPanelBuild")]
        public string LastPanelBuild { get; set; }

        [JsonPropertyName("lastPanelBuildAt")]
        public DateTime? LastPanelBuildAt { get; set; }

        [JsonPropertyName("isOutdatedPanel")]
        public bool IsOutdatedPanel { get; set; }

        [JsonPropertyName("isMerged")]
        public bool IsMerged { get; set; }
    }

    /// <summary>
    /// ProductId is nullable, so a usage row may carry a name without an id. ProductName falls back
    /// to an empty string rather than null.
    /// </summary>
    public sealed class UserProductUsageItem
    {
        [JsonPropertyName("productId")]
        public Guid? ProductId { get; set; }

        [JsonPropertyName("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonPropertyName("checks")]
        public int Checks { get; set; }

        [JsonPropertyName("lastCheckAt")]
        public DateTime? LastCheckAt { get; set; }

        [JsonPropertyName("denials")]
        public int Denials { get; set; }
    }

    /// <summary>
    /// Attempts, Successes and Failures are independent ints; nothing here enforces Successes +
    /// Failures == Attempts.
    /// </summary>
    public sealed class UserInstallationsItem
    {
        [JsonPropertyName("attempts")]
        public int Attempts { get; set; }

        [JsonPropertyName("successes")]
        public int Successes { get; set; }

        [JsonPropertyName("failures")]
        public int Failures { get; set; }

        [JsonPropertyName("lastErrorCode")]
        public string LastErrorCode { get; set; }

        [JsonPropertyName("lastAttemptAt")]
        public DateTime? LastAttemptAt { get; set; }
    }
}
