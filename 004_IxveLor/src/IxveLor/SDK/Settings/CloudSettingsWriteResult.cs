/*
 * Wraps the outcome of Put, Delete and AskConflict through the internal factories. Current is set
 * only by Conflict, and Message only by Unavailable, Forbidden and Failed. Every factory here
 * passes null for Code. Queued means the write is stored in the outbox, not yet uploaded, and
 * Unchanged means the body already equals the cached confirmed document, so nothing was queued.
 */
namespace IxveLor.SDK.Settings;

/// <summary>Result of a cloud-settings write (Put, Delete, AskConflict).</summary>
public sealed class CloudSettingsWriteResult
{
    internal CloudSettingsWriteResult(
        CloudSettingsWriteOutcome outcome, string? code, long? current, string? message)
    {
        Outcome = outcome;
        Code = code;
        Current = current;
        Message = message;
    }

    public CloudSettingsWriteOutcome Outcome { get; }
    public string? Code { get; }
    /// <summary>Cached head version returned with a Conflict outcome.</summary>
    public long? Current { get; }
    public string? Message { get; }

    internal static CloudSettingsWriteResult Queued() =>
        new(CloudSettingsWriteOutcome.Queued, null, null, null);

    internal static CloudSettingsWriteResult Unchanged() =>
        new(CloudSettingsWriteOutcome.Unchanged, null, null, null);

    /// <summary>
    /// The value is the cached live head's version, or 0 when the key is absent or deleted, which
    /// is the base a retry can pass.
    /// </summary>
    internal static CloudSettingsWriteResult Conflict(long current) =>
        new(CloudSettingsWriteOutcome.Conflict, null, current, null);

    internal static CloudSettingsWriteResult Unavailable(string message) =>
        new(CloudSettingsWriteOutcome.Unavailable, null, null, message);

    internal static CloudSettingsWriteResult Forbidden(string message) =>
        new(CloudSettingsWriteOutcome.Forbidden, null, null, message);

    internal static CloudSettingsWriteResult InvalidKey() =>
        new(CloudSettingsWriteOutcome.InvalidKey, null, null, null);

    /// <summary>
    /// Returned for bodies over 5 MiB, before any sign-in or scope check.
    /// </summary>
    internal static CloudSettingsWriteResult TooLarge() =>
        new(CloudSettingsWriteOutcome.TooLarge, null, null, null);

    internal static CloudSettingsWriteResult Failed(string message) =>
        new(CloudSettingsWriteOutcome.Failed, null, null, message);
}
