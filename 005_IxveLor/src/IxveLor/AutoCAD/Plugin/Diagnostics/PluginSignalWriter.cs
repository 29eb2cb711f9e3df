/*
 * Writes one JSON signal file per distinct failure, keyed by a fingerprint of the innermost
 * exception's type, its stack trace, the plugin build and the call site. All fingerprints seen in
 * the session live in a lock-guarded in-memory dictionary. A repeat bumps the entry's count and
 * timestamp and rewrites its file through a staging file. A new fingerprint gets a new file only
 * while fewer than MaxFilesPerSession entries exist. Every write goes to a staging path first and
 * is then moved or replaced onto the final name, so the final file appears only after its content
 * is fully written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using App.ErrorReporting;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.AutoCAD.Plugin.Diagnostics;

/// <summary>
/// Writes the plugin's logged-error signal files: one JSON file per fingerprint per
/// session, rewritten in place when the same fingerprint recurs, with a per-session cap on
/// the number of files, all tracked in process memory.
/// </summary>
public sealed class PluginSignalWriter
{
    /// <summary>The finite per-session cap on files maintained.</summary>
    public const int MaxFilesPerSession = 20;

    /// <summary>The source recorded for the plugin.</summary>
    public const string Source = "plugin";

    /// <summary>The client application name the plugin reports itself as.</summary>
    public const string ClientApp = "autocad-plugin";

    private const string FrameworkDefaultAction = "logged-error";

    private const int MessageClamp = 500;

    /// <summary>
    /// Guards sessionState and every SignalEntry in it; Record does all its lookups, mutations and
    /// disk writes inside this lock, so concurrent callers handle one fingerprint at a time.
    /// </summary>
    private readonly object sessionStateLock = new();
    /// <summary>
    /// Keyed by fingerprint with ordinal comparison; its Count is what the per-session cap is
    /// measured against, so only fingerprints whose file was written take up a slot.
    /// </summary>
    private readonly Dictionary<string, SignalEntry> sessionState = new(StringComparer.Ordinal);
    private readonly string queueDir;
    private readonly Func<string> machineIdHash;
    /// <summary>
    /// Holds the first non-null result of machineIdHash; null means not yet obtained, so the
    /// delegate is tried again on the next write.
    /// </summary>
    private string cachedMachineId;
    private readonly string build;
    private readonly string hostApp;
    private readonly string hostVersion;
    private readonly string hostReleaseCode;

    /// <summary>
    /// The queue directory, resolved through <see cref="ResolveQueueDir"/> from the
    /// data-directory environment variable and the local application data folder.
    /// </summary>
    public static string DefaultQueueDir { get; } = ResolveQueueDir(
        Environment.GetEnvironmentVariable(StringTable.Cd()),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>
    /// A blank variable counts as unset through NullIfBlank, so whitespace falls back to the local
    /// application data location rather than becoming a path.
    /// </summary>
    public static string ResolveQueueDir(string dataDirVariable, string localAppData) =>
        Path.Combine(DataDirectoryResolver.ResolveDataDir(DataDirectoryResolver.NullIfBlank(dataDirVariable), localAppData), StringTable.cd());

    /// <summary>
    /// Only queueDir and machineIdHash are required; build and the host values may be null and are
    /// then written into the envelope as given.
    /// </summary>
    public PluginSignalWriter(string queueDir, Func<string> machineIdHash, string build, string hostApp, string hostVersion, string hostReleaseCode = null)
    {
        this.queueDir = queueDir ?? throw new ArgumentNullException(nameof(queueDir));
        this.machineIdHash = machineIdHash ?? throw new ArgumentNullException(nameof(machineIdHash));
        this.build = build;
        this.hostApp = hostApp;
        this.hostVersion = hostVersion;
        this.hostReleaseCode = hostReleaseCode;
    }

    private string MachineId()
    {
        // Volatile read and write let a value cached on one thread-pool thread be seen by later
        // calls on another without taking a lock.
        string cached = Volatile.Read(ref cachedMachineId);
        if (cached != null)
        {
            return cached;
        }

        try
        {
            string id = machineIdHash();
            // A null id is returned but not cached, and a throwing delegate yields null; both let
            // a later call retry.
            if (id != null)
            {
                Volatile.Write(ref cachedMachineId, id);
            }
            return id;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Best-effort entry point. <paramref name="callSite"/> is the stage token that keeps
    /// two distinct signals of one exception type apart. Returns the written file's path,
    /// or <c>null</c>; nothing escapes.
    /// </summary>
    public string Record(Exception exception, string callSite, DateTime? nowUtc = null)
    {
        try
        {
            if (exception == null || exception is OperationCanceledException)
            {
                return null;
            }

            // An AggregateException is reduced to its first leaf exception. An empty one yields
            // null from FirstOrDefault, so the aggregate itself is used.
            Exception flattened = (exception as AggregateException)?.Flatten().InnerExceptions.FirstOrDefault() ?? exception;
            // Checked again after flattening, so an aggregate that only wraps a cancellation
            // writes nothing.
            if (flattened is OperationCanceledException)
            {
                return null;
            }

            string exceptionType = flattened.GetType().FullName;
            string stackTrace = flattened.StackTrace;
            // Built from the flattened exception's type and stack trace plus the call site as
            // discriminator. The same exception type thrown at the same place but reported from
            // two stages gives two fingerprints and two files.
            string fingerprint = PluginSignalFingerprint.Compute(
                StringTable.cF(),
                exceptionType,
                stackTrace,
                productKey: null,
                build: build,
                discriminator: StringTable.Cb() + callSite);

            DateTime now = nowUtc ?? DateTime.UtcNow;
            // A Local value is converted to UTC, while an Unspecified one is relabelled as UTC
            // without shifting. For example, an Unspecified 10:00 stays 10:00 UTC.
            now = now.Kind switch
            {
                DateTimeKind.Utc => now,
                DateTimeKind.Local => now.ToUniversalTime(),
                _ => DateTime.SpecifyKind(now, DateTimeKind.Utc),
            };

            lock (sessionStateLock)
            {
                if (sessionState.TryGetValue(fingerprint, out SignalEntry entry))
                {
                    entry.SetOccurrences(entry.GetOccurrences() + 1);
                    entry.SetTimestamp(now);
                    // The rewrite is tried only while the file still exists. If the file was
                    // removed, or File.Replace cannot find it, the entry is rebuilt with a new id
                    // and file name. The rebuilt entry's occurrence count starts again at 1.
                    if (File.Exists(entry.GetFilePath()) && RewriteInPlace(entry))
                    {
                        return entry.GetFilePath();
                    }

                    SignalEntry rebuilt = BuildEntry(fingerprint, callSite, exception, flattened, stackTrace, now);
                    sessionState[fingerprint] = rebuilt;
                    return WriteToDisk(rebuilt) ? rebuilt.GetFilePath() : null;
                }

                // The cap applies only to new fingerprints; fingerprints already in sessionState
                // keep being updated after the 20th entry.
                if (sessionState.Count >= MaxFilesPerSession)
                {
                    return null;
                }

                SignalEntry fresh = BuildEntry(fingerprint, callSite, exception, flattened, stackTrace, now);
                // A failed or throwing write leaves sessionState unchanged, so a failure never
                // uses up a slot of the cap.
                if (!WriteToDisk(fresh))
                {
                    return null;
                }

                sessionState[fingerprint] = fresh;
                return fresh.GetFilePath();
            }
        }
        catch
        {
            // Edge-safe: telemetry never throws into user workflow.
            return null;
        }
    }

    private SignalEntry BuildEntry(string fingerprint, string callSite, Exception exception, Exception flattened, string stackTrace, DateTime now)
    {
        Guid signalId = Guid.NewGuid();
        // The summary names the outer exception type, so an AggregateException shows here, while
        // Message and StackTrace come from the flattened one.
        string summary = Sanitize(callSite + StringTable.cf() + exception.GetType().Name) ?? string.Empty;
        SignalEntry entry = new SignalEntry();
        entry.SetId(signalId);
        entry.SetFingerprint(fingerprint);
        entry.SetTimestamp(now);
        entry.SetOccurrences(1);
        // Only the summary is clamped. For example, a 620-character summary keeps its first 500
        // characters.
        entry.SetSummary(summary.Length > MessageClamp ? summary.Substring(0, MessageClamp) : summary);
        entry.Message = Sanitize(flattened.Message);
        entry.StackTrace = Sanitize(stackTrace);
        // The file name joins a fixed prefix, the timestamp in a fixed invariant format, a
        // separator, the signal id and an extension; the new Guid keeps names distinct even when
        // timestamps match.
        entry.SetFilePath(Path.Combine(
            queueDir,
            StringTable.cG() + now.ToString(StringTable.cg(), CultureInfo.InvariantCulture)
            + StringTable.Cz() + signalId.ToString(StringTable.cH())
            + StringTable.ch()));
        return entry;
    }

    private bool WriteToDisk(SignalEntry entry)
    {
        // Always returns true; any failure here throws, and Record's outer catch turns that into a
        // null result.
        Directory.CreateDirectory(queueDir);
        string tempPath = StagingPath(entry);
        File.WriteAllText(tempPath, WriteEnvelope(entry));
        File.Move(tempPath, entry.GetFilePath());
        return true;
    }

    /// <summary>
    /// Writes the whole new envelope to the staging file and then swaps it onto the existing file.
    /// </summary>
    private bool RewriteInPlace(SignalEntry entry)
    {
        string tempPath = StagingPath(entry);
        File.WriteAllText(tempPath, WriteEnvelope(entry));
        try
        {
            // File.Replace throws FileNotFoundException when the target is gone. The staging file
            // is then deleted, and false sends Record down the rebuild path; other exceptions
            // reach Record's catch.
            File.Replace(tempPath, entry.GetFilePath(), null);
            return true;
        }
        catch (FileNotFoundException)
        {
            DeleteQuietly(tempPath);
            return false;
        }
    }

    /// <summary>
    /// The staging name depends only on the entry id, so each entry has its own temp file in the
    /// same directory as its final file.
    /// </summary>
    private string StagingPath(SignalEntry entry) => Path.Combine(
        queueDir,
        StringTable.cI() + entry.GetId().ToString(StringTable.cH()) + StringTable.ci());

    private string WriteEnvelope(SignalEntry entry)
    {
        // Writes a fixed set of fields from the entry and from writer-wide values, with the
        // integer 1 as the first field; the machine id is fetched at each write through MachineId.
        return JsonHelper.BuildObject(w =>
        {
            w.WriteInt(StringTable.Fd(), 1);
            w.WriteGuid(StringTable.FE(), entry.GetId());
            w.WriteString(StringTable.Fe(), entry.GetFingerprint());
            w.WriteString(StringTable.FF(), StringTable.cF());
            w.WriteString(StringTable.Ff(), StringTable.FG());
            w.WriteString(StringTable.Fg(), StringTable.FH());
            w.WriteString(StringTable.Fh(), StringTable.FI());
            w.WriteString(StringTable.Fi(), entry.GetSummary());
            w.WriteString(StringTable.FJ(), entry.Message);
            w.WriteString(StringTable.Fj(), entry.StackTrace);
            w.WriteInt(StringTable.FK(), entry.GetOccurrences());
            w.WriteDateTime(StringTable.Fk(), entry.GetTimestamp());
            w.WriteString(StringTable.ce(), MachineId());
            w.WriteString(StringTable.FL(), StringTable.Fl());
            w.WriteString(StringTable.FM(), build);
            w.WriteString(StringTable.Fm(), hostApp);
            w.WriteString(StringTable.FN(), hostVersion);
            w.WriteString(StringTable.Fn(), hostReleaseCode);
            w.WriteString(StringTable.FO(), Environment.OSVersion.VersionString);
            w.WriteString(StringTable.Fo(), Environment.Version.ToString());
            w.WriteString(StringTable.FP(), CultureInfo.CurrentUICulture.Name);
            w.WriteBool(StringTable.Fp(), false);
            w.WriteString(StringTable.FQ(), StringTable.Fq());
        });
    }

    /// <summary>
    /// Null or empty text is returned unchanged.
    /// </summary>
    private static string Sanitize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // The text is masked first, and then a leading user-profile path is swapped for a fixed
        // token. For example, with a profile of C:\Users\name, the text C:\Users\name\a.dwg
        // becomes the token followed by \a.dwg. The prefix check ignores case.
        string collapsed = LogMasking.Sanitize(text);
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(userProfile) || !collapsed.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase))
        {
            return collapsed;
        }

        return StringTable.cJ() + collapsed.Substring(userProfile.Length);
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// A mutable record of one fingerprint's signal. It is only created and changed inside Record's
    /// lock, so it needs no locking of its own.
    /// </summary>
    private sealed class SignalEntry
    {
        private Guid id;
        private string fingerprint = string.Empty;
        private DateTime timestamp;
        private int occurrences;
        private string summary = string.Empty;
        private string filePath = string.Empty;

        public string Message { get; set; }
        public string StackTrace { get; set; }

        public Guid GetId() => id;
        public void SetId(Guid value) => id = value;
        public string GetFingerprint() => fingerprint;
        public void SetFingerprint(string value) => fingerprint = value;
        public DateTime GetTimestamp() => timestamp;
        public void SetTimestamp(DateTime value) => timestamp = value;
        public int GetOccurrences() => occurrences;
        public void SetOccurrences(int value) => occurrences = value;
        public string GetSummary() => summary;
        public void SetSummary(string value) => summary = value;
        public string GetFilePath() => filePath;
        public void SetFilePath(string value) => filePath = value;
    }
}
