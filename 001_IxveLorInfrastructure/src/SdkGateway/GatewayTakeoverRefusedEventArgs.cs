using System;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Tells the panel that taking over the gateway pipe was refused, with the verdict reached about the process holding
/// it and whether that process was killed.
/// </summary>
public sealed class GatewayTakeoverRefusedEventArgs : EventArgs
{
    /// <summary>
    /// OwnerKilled may be true for any verdict passed in; nothing here ties it to KillOwner.
    /// </summary>
    public GatewayTakeoverRefusedEventArgs(StaleOwnerVerdict verdict, bool ownerKilled)
    {
        Verdict = verdict;
        OwnerKilled = ownerKilled;
    }

    /// <summary>
    /// The verdict reached about the process recorded as holding the pipe.
    /// </summary>
    public StaleOwnerVerdict Verdict { get; }

    /// <summary>
    /// True when the recorded owner was killed.
    /// </summary>
    public bool OwnerKilled { get; }
}
