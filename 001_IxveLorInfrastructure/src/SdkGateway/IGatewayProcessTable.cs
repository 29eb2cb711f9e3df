namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// The processes the stale-owner check looks at: this process, a process by id, and a kill that re-checks the
/// identity first.
/// </summary>
public interface IGatewayProcessTable
{
    ProcessIdentity Current();

    /// <summary>Null when the process has gone or cannot be inspected.</summary>
    ProcessIdentity? Find(int processId);

    /// <summary>Kills the process only while it still has the expected identity.</summary>
    bool Kill(ProcessIdentity expected);
}

/// <summary>Decides whether the process on the other end of a pipe may be served.</summary>
public interface IPeerIdentityChecker
{
    bool IsTrustedClient(int processId);
}
