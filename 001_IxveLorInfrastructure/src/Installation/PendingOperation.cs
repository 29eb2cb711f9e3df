namespace IxveLor.Infrastructure.Installation;

/// <summary>What a queued server notification reports.</summary>
public enum PendingOperationType
{
    Install,
    Update,
    Uninstall,
    ReportUninstall,
    ConfirmDownload,
}

/// <summary>
/// A server notification that could not be delivered and waits in the
/// <see cref="PendingOperationQueue"/>; only the fields its type needs are set.
/// </summary>
public sealed class PendingOperation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public PendingOperationType Type { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public int Attempts { get; set; }

    public Guid? ReleaseId { get; set; }
    public Guid? MachineId { get; set; }
    public string? Version { get; set; }
    public Guid? DownloadId { get; set; }
    public Guid? InstallationId { get; set; }
    public Guid? NewReleaseId { get; set; }
    public string? NewVersion { get; set; }
}
