/*
 * Access verdicts, request actions and states for an installed product; each enum's first member
 * is its zero default.
 */
namespace IxveLor.Infrastructure.Installation;

public enum InstalledAccessBadgeVerdict
{
    Unchanged,
    NotAssigned,
    NotBound,
    NotConfirmed,
    HeldElsewhere,
}

public enum InstalledAccessRequestAction
{
    None,
    RequestSeat,
    RequestMachineBind,
    TransferHere,
}

public enum InstalledAccessState
{
    Unknown,
    Ok,
    UserNotAssigned,
    MachineNotBound,
    HeldByOtherMachine,
}
