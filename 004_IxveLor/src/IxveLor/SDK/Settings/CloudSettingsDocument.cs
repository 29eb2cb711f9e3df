namespace IxveLor.SDK.Settings;

/// <summary>One cached document. The content is null for a deleted tombstone and in change lists.</summary>
public sealed class CloudSettingsDocument
{
    internal CloudSettingsDocument(
        string key,
        byte[]? content,
        long version,
        CloudSettingsDocumentState state,
        string? rejectionCode,
        DateTime? updatedAtUtc,
        string? deviceName,
        bool pendingUpload)
    {
        // Content is null for tombstones and for items from change lists; Key, Version and state
        // are always set.
        Key = key;
        Content = content;
        Version = version;
        State = state;
        // The client fills this from the cached owner field and DeviceName from the content type.
        RejectionCode = rejectionCode;
        UpdatedAtUtc = updatedAtUtc;
        DeviceName = deviceName;
        HasPendingUpload = pendingUpload;
    }

    public string Key { get; }
    public byte[]? Content { get; }
    public long Version { get; }
    public CloudSettingsDocumentState State { get; }
    public string? RejectionCode { get; }
    public DateTime? UpdatedAtUtc { get; }
    public string? DeviceName { get; }
    /// <summary>
    /// The outbox holds a queued local write to the same address.
    /// </summary>
    public bool HasPendingUpload { get; }
}
