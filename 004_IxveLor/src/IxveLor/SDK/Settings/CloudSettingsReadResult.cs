/*
 * Wraps the outcome of CloudSettingsClient.Get: Document is set only by Found and Deleted, and
 * Message only by Unavailable, which explains why the local cache could not answer.
 */
namespace IxveLor.SDK.Settings;

/// <summary>Result of reading the local cached settings document.</summary>
public sealed class CloudSettingsReadResult
{
    internal CloudSettingsReadResult(
        CloudSettingsReadOutcome outcome, CloudSettingsDocument? document, string? message)
    {
        Outcome = outcome;
        Document = document;
        Message = message;
    }

    public CloudSettingsReadOutcome Outcome { get; }
    public CloudSettingsDocument? Document { get; }
    public string? Message { get; }

    internal static CloudSettingsReadResult Found(CloudSettingsDocument document) =>
        new(CloudSettingsReadOutcome.Found, document, null);

    internal static CloudSettingsReadResult NotFound() =>
        new(CloudSettingsReadOutcome.NotFound, null, null);

    /// <summary>
    /// A deleted result carries the tombstone's metadata with null content, so callers can still
    /// see its version and state.
    /// </summary>
    internal static CloudSettingsReadResult Deleted(CloudSettingsDocument document) =>
        new(CloudSettingsReadOutcome.Deleted, document, null);

    internal static CloudSettingsReadResult Unavailable(string message) =>
        new(CloudSettingsReadOutcome.Unavailable, null, message);

    /// <summary>
    /// An invalid key carries neither document nor message.
    /// </summary>
    internal static CloudSettingsReadResult InvalidKey() =>
        new(CloudSettingsReadOutcome.InvalidKey, null, null);
}
