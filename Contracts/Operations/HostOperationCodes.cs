namespace IxveLor.Contracts.Operations;

/// <summary>Result codes of operations the host runs for the panel (install, update, remove).</summary>
public static class HostOperationCodes
{
    public const string Failed = "FAILED";
    public const string Busy = "BUSY";
}
