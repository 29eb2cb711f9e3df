/*
 * Defines the vocabulary for cloud-synced settings: the sync state of a document, how a conflict
 * is resolved, the scope and access level of a setting, and whether the service can be reached. It
 * also names the outcomes of reads, writes and change queries, and the kinds of change events.
 * Every enum starts at Unknown = 0, so a default value never reads as success.
 */
namespace IxveLor.SDK.Settings;

public static class CloudSettingsVersion
{
    public const long LastSeenByThisMachine = -1;
}

public enum CloudSettingsDocumentState
{
    Unknown = 0,
    Synced = 1,
    Conflict = 2,
    Rejected = 3,
}

public enum CloudSettingsConflictResolution
{
    Unknown = 0,
    TakeCloud = 1,
    KeepLocal = 2,
}

public enum CloudSettingsScope
{
    Unknown = 0,
    Product = 1,
    Studio = 2,
    Organization = 3,
}

public enum CloudSettingsAccess
{
    Unknown = 0,
    None = 1,
    Read = 2,
    ReadWrite = 3,
}

public enum CloudSettingsAvailability
{
    Unknown = 0,
    Ready = 1,
    PanelNotRunning = 2,
    SignedOut = 3,
    NotBound = 4,
    Unavailable = 5,
}

public enum CloudSettingsReadOutcome
{
    Unknown = 0,
    Found = 1,
    NotFound = 2,
    Deleted = 3,
    Unavailable = 4,
    InvalidKey = 5,
}

/// <summary>
/// Each outcome has an explicit number, so adding a member cannot shift the values of the existing
/// ones.
/// </summary>
public enum CloudSettingsWriteOutcome
{
    Unknown = 0,
    Queued = 1,
    Unchanged = 2,
    Conflict = 3,
    Unavailable = 4,
    Forbidden = 5,
    InvalidKey = 6,
    TooLarge = 7,
    Failed = 8,
}

public enum CloudSettingsChangesOutcome
{
    Unknown = 0,
    Ok = 1,
    Unavailable = 2,
    /// <summary>LastSeenVersion вытеснен compaction'ом журнала — список delta неполон.</summary>
    NotAddressable = 3,
}

public enum CloudSettingsChangeKind
{
    Unknown = 0,
    RemoteUpdate = 1,
    ConflictDetected = 2,
    ConflictResolved = 3,
    UploadRejected = 4,
    SpaceReset = 5,
    AvailabilityChanged = 6,
}
