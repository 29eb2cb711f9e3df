/*
 * Carries one change notification raised through CloudSettingsClient.Changed: the kind of change,
 * the document key, its scope and, optionally, how a conflict was resolved and a rejection code.
 */
namespace IxveLor.SDK.Settings;

/// <summary>One cloud-settings change notification carrying the changed key.</summary>
public sealed class CloudSettingsChangedEventArgs
{
    /// <summary>
    /// Resolution defaults to Unknown and RejectionCode to null, so a plain change needs only kind,
    /// key and scope.
    /// </summary>
    internal CloudSettingsChangedEventArgs(
        CloudSettingsChangeKind kind,
        string key,
        CloudSettingsScope scope,
        CloudSettingsConflictResolution resolution = CloudSettingsConflictResolution.Unknown,
        string? rejectionCode = null)
    {
        Kind = kind;
        Key = key;
        Scope = scope;
        Resolution = resolution;
        RejectionCode = rejectionCode;
    }

    public CloudSettingsChangeKind Kind { get; }
    public string Key { get; }
    /// <summary>The scope whose change produced this notification.</summary>
    public CloudSettingsScope Scope { get; }
    public CloudSettingsConflictResolution Resolution { get; }
    public string? RejectionCode { get; }
}
