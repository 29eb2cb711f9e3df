namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// What <see cref="StaleOwnerPolicy"/> concluded about the process recorded as owning the gateway pipe.
/// Only <see cref="KillOwner"/> allows the owner to be killed.
/// </summary>
public enum StaleOwnerVerdict
{
    /// <summary>No owner record exists.</summary>
    NoRecord,

    /// <summary>A record exists but cannot be read; not the same as no record.</summary>
    RecordUnreadable,

    /// <summary>The record names this process.</summary>
    OwnerIsThisProcess,

    /// <summary>The recorded process no longer runs.</summary>
    OwnerProcessGone,

    /// <summary>The recorded pid now belongs to another process (its start time differs).</summary>
    ProcessIdReused,

    /// <summary>The owner runs in another session.</summary>
    OwnerInOtherSession,

    /// <summary>The owner is alive but is not a panel.</summary>
    OwnerIsNotAPanel,

    /// <summary>The owner is a stuck panel in this session; it may be killed.</summary>
    KillOwner,

    /// <summary>The pipe is held by a live process that answers on it; the name is taken.</summary>
    HostAlive,
}

/// <summary>What one read of the owner record found.</summary>
public enum OwnerRecordReadState
{
    Missing,
    Unreadable,
    Found,
}
