using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// A seat of a licence: the machine it is bound to and the user who holds it.
/// </summary>
public class AssignedMachineDto
{
    public Guid? MachineId { get; set; }
    public string? MachineName { get; set; }
    public string? OperatingSystem { get; set; }
    public Guid? UserId { get; set; }
    public string? UserDisplayName { get; set; }
    public string? UserEmail { get; set; }
    public DateTime AssignedAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    /// <summary>Whether the seat may be unbound now, as the server decides it (its <c>unbindState</c>).</summary>
    [JsonPropertyName("unbindState")]
    public string? Unbind { get; set; }
    /// <summary>Earliest time the seat may be unbound (the server's cool-down), when one applies.</summary>
    public DateTime? UnbindAllowedFrom { get; set; }
}

/// <summary>
/// One licence of the signed-in account (GET /api/user/licenses).
/// </summary>
public class UserLicenseDto
{
    public Guid LicenseId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? ProductIconUrl { get; set; }
    public Guid? PlanId { get; set; }
    public string PlanTier { get; set; } = string.Empty;
    public string BillingModel { get; set; } = string.Empty;
    public string? LicenseMode { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? EffectiveStatus { get; set; }
    public bool? IsPurchased { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsExpired { get; set; }
    public int? DaysRemaining { get; set; }
    public bool IsTrial { get; set; }
    public DateTime? TrialExpiresAt { get; set; }
    public int? TrialDaysRemaining { get; set; }
    public bool IsMaintenanceActive { get; set; }
    public DateTime? MaintenanceExpiresAt { get; set; }
    public int? MaintenanceDaysRemaining { get; set; }
    public string? VersionLockedAt { get; set; }
    public int MaxSeats { get; set; }
    public int AddOnSeats { get; set; }
    public int UsedMachines { get; set; }
    public List<AssignedMachineDto> AssignedMachines { get; set; } = new();
    /// <summary>All seats of the licence when the server sent fewer rows than it has.</summary>
    public int? MachinesTotal { get; set; }
}

/// <summary>
/// A payment on a licence (its recent orders).
/// </summary>
public class TransactionDto
{
    public Guid TransactionId { get; set; }
    public string? Type { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "RUB";
    public string? Status { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// The trial a licence started as.
/// </summary>
public class LicenseTrialInfoDto
{
    public DateTime? StartedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// A licence with its seats and recent payments (GET /api/user/licenses/{id}).
/// </summary>
public class LicenseDetailsDto
{
    public Guid LicenseId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? DeveloperName { get; set; }
    public Guid? PlanId { get; set; }
    public string PlanTier { get; set; } = string.Empty;
    public string BillingModel { get; set; } = string.Empty;
    public string? LicenseMode { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsExpired { get; set; }
    public int? DaysRemaining { get; set; }
    public bool IsTrial { get; set; }
    public DateTime? TrialExpiresAt { get; set; }
    public int? TrialDaysRemaining { get; set; }
    public LicenseTrialInfoDto? TrialInfo { get; set; }
    public bool IsMaintenanceActive { get; set; }
    public DateTime? MaintenanceExpiresAt { get; set; }
    public string? VersionLockedAt { get; set; }
    public int MaxSeats { get; set; }
    public int AddOnSeats { get; set; }
    public bool SeatsPurchasable { get; set; }
    public int UsedMachines { get; set; }
    public List<AssignedMachineDto>? AssignedMachines { get; set; }
    public List<TransactionDto>? RecentTransactions { get; set; }
}

/// <summary>
/// A concurrent session on a licence.
/// </summary>
public class LicenseSessionDto
{
    public Guid SessionId { get; set; }
    public Guid UserId { get; set; }
    public string? DisplayName { get; set; }
    public string? MachineName { get; set; }
    public string? ClientInfo { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? LastHeartbeat { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsCurrentSession { get; set; }
}

/// <summary>
/// The open sessions of a concurrent licence against its limit.
/// </summary>
public class ActiveSessionsDto
{
    public int ActiveCount { get; set; }
    public int MaxSessions { get; set; }
    public List<LicenseSessionDto> Sessions { get; set; } = new();
}

/// <summary>
/// Maintenance (update coverage) of a licence and what renewing it costs.
/// </summary>
public class MaintenanceStatusDto
{
    public bool IsActive { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public decimal? RenewalPrice { get; set; }
    public string? Currency { get; set; }
}

/// <summary>
/// What adding seats to a licence would charge now.
/// </summary>
public class AddSeatsPreviewDto
{
    public int Quantity { get; set; }
    public decimal TotalCharge { get; set; }
    public string Currency { get; set; } = "RUB";
    public int? PeriodDaysRemaining { get; set; }
    public string? BillingModel { get; set; }
}

/// <summary>
/// The trial licence a trial start created.
/// </summary>
public class StartTrialResultDto
{
    public Guid LicenseId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public int DurationDays { get; set; }
}

/// <summary>
/// A member's request for a seat ("UserSeat") or a machine binding ("MachineBind").
/// </summary>
public class AssignmentRequestClientDto
{
    public Guid Id { get; set; }
    public Guid LicenseId { get; set; }
    public string? ProductName { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public Guid? MachineId { get; set; }
    public string? MachineName { get; set; }
    public Guid? RequestedByUserId { get; set; }
    public string? RequestedByEmail { get; set; }
    public string? RejectionReason { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// Server acknowledgement with a human message.
/// </summary>
public class LicenseMessageDto
{
    public string? Message { get; set; }
}
