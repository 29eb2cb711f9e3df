namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Technical system status from GET /health.
///
/// The sections only appear if the server rendered them — each is
/// checked independently of the others (regardless of Status).
/// </summary>
public class PlatformHealth
{
	/// <summary>
	/// null! means the server is expected to send Status and Version, and nothing here checks that
	/// they do.
	/// </summary>
	public string Status { get; set; } = null!;
	public string Version { get; set; } = null!;
	public string? Commit { get; set; }
	public string? Environment { get; set; }
	public DateTime Timestamp { get; set; }
	/// <summary>
	/// Each section is nullable on its own; any of them may be absent while the rest are present.
	/// </summary>
	public PlatformHealthDatabase? Database { get; set; }
	public PlatformHealthMigrations? Migrations { get; set; }
	public PlatformHealthEmailOutbox? EmailOutbox { get; set; }
	public PlatformHealthPendingPayments? PendingPayments { get; set; }
	public Dictionary<string, PlatformHealthCheck>? Checks { get; set; }
	/// <summary>
	/// Error while building the checks sub-report; whatever had already been
	/// collected stays filled.
	/// </summary>
	public string? ChecksError { get; set; }
}

public class PlatformHealthDatabase
{
	public string Status { get; set; } = null!;
	public string? Error { get; set; }
}

public class PlatformHealthMigrations
{
	public int PendingCount { get; set; }
	public string? Error { get; set; }
}

public class PlatformHealthEmailOutbox
{
	public string Status { get; set; } = null!;
	public string? Error { get; set; }
	/// <summary>
	/// Counters are only meaningful when Status is not "error"; the view shows a dash in their
	/// place otherwise.
	/// </summary>
	public int StuckPendingCount { get; set; }
	/// <summary>Messages that permanently failed (a final transport error) — email delivery actually failed.</summary>
	public int FailedCount { get; set; }
	/// <summary>Messages between retries (an intermediate transport error) — attempts in progress, not a final failure.</summary>
	public int RetryingCount { get; set; }
	/// <summary>
	/// A free-text explanation that the view shows when Error is empty.
	/// </summary>
	public string? Reason { get; set; }
}

public class PlatformHealthPendingPayments
{
	public string Status { get; set; } = null!;
	public string? Error { get; set; }
	public int UnfinishedCount { get; set; }
	public int StuckCount { get; set; }
	/// <summary>
	/// Null when there are no unfinished payments, in which case the oldest-date line is skipped.
	/// </summary>
	public DateTime? OldestCreatedAt { get; set; }
	public string? Reason { get; set; }
}

public class PlatformHealthCheck
{
	public string Status { get; set; } = null!;
	public string? Description { get; set; }
	public string? Error { get; set; }
	public Dictionary<string, string>? Data { get; set; }
}
