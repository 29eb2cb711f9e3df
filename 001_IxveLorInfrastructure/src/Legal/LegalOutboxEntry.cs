/*
 * Holds one outbox file as parsed by LegalFiles.ReadOutboxFile. Its internal setters let only this
 * assembly fill it, and FilePath is the path later passed to DeleteOutboxFile.
 */
namespace IxveLor.Infrastructure.Legal;

/// <summary>Ein gelesener Eintrag des Dispositions-Outbox.</summary>
public sealed class LegalOutboxEntry
{
    /// <summary>Der volle Pfad der Outbox-Datei.</summary>
    internal string FilePath { get; set; } = string.Empty;

    /// <summary>Der Dateiname der Outbox-Datei.</summary>
    internal string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Never Guid.Empty when read, because such files are skipped.
    /// </summary>
    public Guid ClientOpId { get; internal set; }

    public Guid? UserId { get; internal set; }

    public string ProductKey { get; internal set; } = string.Empty;

    public string AgreementCode { get; internal set; } = string.Empty;

    public string? TextSha256 { get; internal set; }

    public string? Title { get; internal set; }

    public string Kind { get; internal set; } = string.Empty;

    /// <summary>
    /// Set to the read time when the file had no usable timestamp.
    /// </summary>
    public DateTime DecidedAtUtc { get; internal set; }

    public string? SdkVersion { get; internal set; }
}
