using System;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Decides whether the process recorded as owning the gateway pipe is genuinely a slipped panel. The only verdict
/// that ends in a kill is <see cref="StaleOwnerVerdict.KillOwner"/>, and the conditions for reaching it are that it
/// is not us, that its recorded identity still matches a live process, and that the live process is a panel in this
/// exact session.
/// </summary>
/// <remarks>
/// Naming the process alone would kill a second panel, and matching the session alone would kill a panel in someone
/// else's session; only when both agree is the owner killed.
/// </remarks>
public static class StaleOwnerPolicy
{
    /// <summary>
    /// panelProcessName is compared without case; a null name matches no owner, so the verdict is
    /// never KillOwner.
    /// </summary>
    public static StaleOwnerVerdict Decide(OwnerRecordRead read, IGatewayProcessTable processes, string panelProcessName)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(processes);

        // A file we cannot read is not evidence that the pipe is unowned; only a missing record means no record.
        if (read.State == OwnerRecordReadState.Missing)
        {
            return StaleOwnerVerdict.NoRecord;
        }

        if (read.State != OwnerRecordReadState.Found || read.Record is null)
        {
            return StaleOwnerVerdict.RecordUnreadable;
        }

        GatewayOwnerRecord record = read.Record;
        ProcessIdentity current = processes.Current();

        // Only the pid is checked here; the check comes first so that this process is never judged
        // stale and killed by itself.
        if (record.ProcessId == current.Id)
        {
            return StaleOwnerVerdict.OwnerIsThisProcess;
        }

        ProcessIdentity? owner = processes.Find(record.ProcessId);
        if (owner is null)
        {
            return StaleOwnerVerdict.OwnerProcessGone;
        }

        // Matching the pid alone is how an innocent process would be killed once pids are reused; matching the
        // pid and the start time together is the definition of the recorded owner.
        if (owner.StartTimeUtc != record.ProcessStartTimeUtc)
        {
            return StaleOwnerVerdict.ProcessIdReused;
        }

        // Both the live process and the stored record must be in our session; either one differing
        // stops the kill.
        if (owner.SessionId != current.SessionId || record.SessionId != current.SessionId)
        {
            return StaleOwnerVerdict.OwnerInOtherSession;
        }

        if (!string.Equals(owner.Name, panelProcessName, StringComparison.OrdinalIgnoreCase))
        {
            return StaleOwnerVerdict.OwnerIsNotAPanel;
        }

        return StaleOwnerVerdict.KillOwner;
    }
}
