namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// Thrown by MachineFingerprintProvider when a strong identifier cannot be
/// obtained. Callers refuse to activate or launch with no identifier
/// — never substitute a weak identifier or an empty fingerprint.
/// </summary>
public sealed class MachineFingerprintException : Exception
{
    /// <summary>
    /// Carries no transient flag, so IsTransient reads false: the failure is treated as a genuine
    /// missing strong identifier.
    /// </summary>
    public MachineFingerprintException(string message) : base(message)
    {
    }

    /// <summary>
    /// Wraps the underlying cause; IsTransient stays false here too.
    /// </summary>
    public MachineFingerprintException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Bounded-backoff overload. When
    /// <paramref name="isTransient"/> is true and the failure is a transient
    /// WMI/COM error (after all retries are exhausted), the activate / launch
    /// gates surface "could not read hardware ID, retry" — a HardwareIdUnreadable
    /// state, distinct from a genuine missing strong identifier.
    /// </summary>
    public MachineFingerprintException(string message, bool isTransient) : base(message)
    {
        // Only this constructor can set the flag; it is get-only and fixed at construction.
        IsTransient = isTransient;
    }

    public bool IsTransient { get; }
}
