namespace IxveLor.Infrastructure.Licensing;

/// <summary>Откуда получено решение о лицензии.</summary>
public enum VerdictOrigin
{
    /// <summary>
    /// Unknown is the default until the verdict source is set.
    /// </summary>
    Unknown,
    Server,
    NoConnection,
    Memory,
    Lease,
    SignedRefusal,
    Envelope,
    TimeInference,
    Signing,
}
