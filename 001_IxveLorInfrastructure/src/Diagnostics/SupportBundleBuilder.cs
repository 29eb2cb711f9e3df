/*
 * Builds a zip support bundle from recent log files and recent quarantined signal JSON files,
 * keeping an estimated total under a byte ceiling. Build finds candidate logs in the given or
 * default directories, sorts them newest first, and admits each one whose estimated packed size
 * plus a per-entry allowance still fits a running budget. CollectQuarantine then spends what
 * remains of that same budget, under its own file-count and byte caps, on signal files and their
 * companion reason files. WriteArchive copies logs unchanged, masks quarantine content before
 * adding it, and writes a manifest last. Every decision, including read failures during writing,
 * is kept as a SupportBundleEntry in the returned result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Diagnostics;

public static class SupportBundleBuilder
{
    /// <summary>
    /// Default total budget for the bundle, checked against the running estimate and not against
    /// the final archive size.
    /// </summary>
    public const long DefaultCeilingBytes = 8_388_608;

    public const int MaxQuarantineFiles = 20;

    /// <summary>
    /// Cap on the raw bytes of signal files plus reason files taken from quarantine, applied
    /// separately from the overall ceiling.
    /// </summary>
    public const long MaxQuarantineBytes = 1_048_576;

    public const string QuarantineFolder = "quarantine";

    private const string ReasonSuffix = ".reason.txt";

    /// <summary>
    /// Fixed bytes charged per admitted file on top of its size and name length. For example, a log
    /// that packs to 10,000 bytes and is named "logs/ixvelor_1.log" (18 characters) costs 10,146.
    /// </summary>
    private const int ManifestFixedOverhead = 128;

    /// <summary>
    /// Matched only at the top level of each directory. A file that matches more than one pattern
    /// is still taken once, because DiscoverCandidates tracks the paths it has seen.
    /// </summary>
    public static readonly string[] Patterns = { "ixvelor_*.log", "ipc-*.log", "plugin-*.log" };

    private const string Manifest = "manifest.txt";

    public static SupportBundleResult Build(
        string destinationPath,
        long ceilingBytes = DefaultCeilingBytes,
        IEnumerable<string>? directories = null,
        string? quarantineDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("Destino do bundle de suporte é obrigatório.", nameof(destinationPath));
        }

        if (ceilingBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ceilingBytes));
        }

        // Sorting newest first, with full path as a case-insensitive tie-break, means the oldest
        // logs are the ones dropped when the budget runs short.
        var candidates = DiscoverCandidates(directories ?? DefaultDirectories())
            .OrderByDescending(c => c.LastWriteUtc)
            .ThenBy(c => c.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var included = new List<CandidateFile>();
        var entries = new List<SupportBundleEntry>();
        long running = 0;

        foreach (var candidate in candidates)
        {
            long packed;
            try
            {
                // The packed size comes from compressing the file for real. A file that cannot be
                // opened is recorded as excluded instead of failing the whole bundle.
                packed = PackedSizeOf(candidate.FullPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                entries.Add(Excluded(candidate, LocalizationService.Instance.GetString(LocalizationKeys.SupportBundleReadSkindped, ex.Message)));
                continue;
            }

            var projected = packed + ManifestFixedOverhead + candidate.Name.Length;
            // The selection is greedy, so a file that does not fit is skipped while smaller files
            // after it may still fit. With a ceiling of 1000 and running at 700, a projection of
            // 400 is skipped, but a later one of 200 is taken and running becomes 900.
            if (running + projected > ceilingBytes)
            {
                entries.Add(ExcludedByCeiling(
                    candidate,
                    LocalizationService.Instance.GetString(LocalizationKeys.SupportBundleCeilingSkindped, running, ceilingBytes)));
                continue;
            }

            running += projected;
            included.Add(candidate);
            entries.Add(Included(candidate, packed));
        }

        // The default quarantine folder is used only when the caller passed no directories, so a
        // custom directory list without an explicit quarantine path leaves quarantine out. The
        // running total is passed by ref so quarantine can only use the leftover budget.
        var quarantined = CollectQuarantine(
            quarantineDirectory ?? (directories == null ? new SignalQueue().QuarantineDirectory : null),
            ceilingBytes,
            ref running,
            entries);

        WriteArchive(destinationPath, included, quarantined, entries);

        // ArchiveBytes is the real size on disk, which can differ from the running estimate used
        // for selection.
        var archiveBytes = new FileInfo(destinationPath).Length;
        return new SupportBundleResult(destinationPath, archiveBytes, ceilingBytes, entries);
    }

    private static IEnumerable<string> DefaultDirectories()
    {
        // The application log directory is always offered. The IPC directory is offered only when
        // it is set.
        yield return LogDirectory.Application;
        var ipcDir = IpcDiagLog.LogDirectory;
        if (!string.IsNullOrEmpty(ipcDir))
        {
            yield return ipcDir;
        }
    }

    private static List<CandidateFile> DiscoverCandidates(IEnumerable<string> directories)
    {
        var result = new List<CandidateFile>();
        // Paths are compared without case, so a directory listed twice adds each file only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in directories)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                continue;
            }

            foreach (var pattern in Patterns)
            {
                IEnumerable<string> paths;
                try
                {
                    // An error while listing skips only this pattern in this directory. The other
                    // patterns and directories still run.
                    paths = Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly);
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                foreach (var path in paths)
                {
                    if (!seen.Add(path))
                    {
                        continue;
                    }

                    FileInfo info;
                    try
                    {
                        info = new FileInfo(path);
                        if (!info.Exists)
                        {
                            continue;
                        }
                    }
                    catch (IOException)
                    {
                        continue;
                    }

                    // The archive name is the directory's last segment plus the file name, with
                    // forward slashes. For example, "C:\app\logs" with "ixvelor_1.log" becomes
                    // "logs/ixvelor_1.log".
                    var tag = new DirectoryInfo(directory).Name;
                    result.Add(new CandidateFile(Path.Combine(tag, info.Name).Replace('\\', '/'), path, info.Length, info.LastWriteTimeUtc));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Compresses the file into a throwaway in-memory zip and returns the stream length. That
    /// length includes the zip headers, because the archive is disposed before Length is read, and
    /// leaveOpen keeps the memory stream usable after that.
    /// </summary>
    private static long PackedSizeOf(string path)
    {
        using (var memory = new MemoryStream())
        {
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            using (var payload = zip.CreateEntry("payload", CompressionLevel.Optimal).Open())
            using (var source = OpenShared(path))
            {
                source.CopyTo(payload);
            }

            return memory.Length;
        }
    }

    private static List<CandidateFile> CollectQuarantine(
        string? directory,
        long ceilingBytes,
        ref long running,
        List<SupportBundleEntry> entries)
    {
        var result = new List<CandidateFile>();
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return result;
        }

        List<CandidateFile> signals;
        try
        {
            // Only *.json files written within SignalQueue.MaxQuarantineAge are kept. They are
            // ordered newest first, with ties broken by name in descending ordinal order.
            signals = Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .Where(info => info.LastWriteTimeUtc >= DateTime.UtcNow - SignalQueue.MaxQuarantineAge)
                .Select(info => new CandidateFile(QuarantineFolder + "/" + info.Name, info.FullName, info.Length, info.LastWriteTimeUtc))
                .OrderByDescending(c => c.LastWriteUtc)
                .ThenByDescending(c => c.Name, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // If the folder cannot be listed, one excluded entry named "quarantine/" records why,
            // and nothing from quarantine is added.
            entries.Add(new SupportBundleEntry(
                QuarantineFolder + "/",
                0,
                DateTime.UtcNow,
                false,
                0,
                LocalizationService.Instance.GetString(LocalizationKeys.SupportBundleQuarantineUnavailable, ex.Message)));
            return result;
        }

        long quarantineBytes = 0;
        var taken = 0;
        var skipped = 0;

        foreach (var signal in signals)
        {
            var reason = FindReason(signal);
            var reasonBytes = reason?.SizeBytes ?? 0;
            // The overhead is charged twice, once for the signal and once for its reason file,
            // even when no reason file exists. Raw sizes are used here, not packed sizes. For
            // example, a 3000-byte signal with a 200-byte reason, named "quarantine/a.json" (17
            // characters), projects to 3000 + 200 + 2 × 145 = 3490.
            var projected = signal.SizeBytes + reasonBytes + 2 * (ManifestFixedOverhead + signal.Name.Length);
            // Three limits apply: the count of signals taken (reason files are not counted), the
            // raw quarantine byte cap, and the shared overall ceiling. A signal that fails any of
            // them is skipped, but later, smaller ones can still be taken.
            if (taken >= MaxQuarantineFiles
                || quarantineBytes + signal.SizeBytes + reasonBytes > MaxQuarantineBytes
                || running + projected > ceilingBytes)
            {
                skipped++;
                continue;
            }

            taken++;
            result.Add(signal);
            quarantineBytes += signal.SizeBytes + reasonBytes;
            running += projected;
            entries.Add(Included(signal, signal.SizeBytes));
            if (reason != null)
            {
                result.Add(reason);
                entries.Add(Included(reason, reason.SizeBytes));
            }
        }

        if (skipped > 0)
        {
            entries.Add(new SupportBundleEntry(
                QuarantineFolder + "/*",
                0,
                DateTime.UtcNow,
                false,
                0,
                LocalizationService.Instance.GetString(LocalizationKeys.SupportBundleQuarantineLimit, skipped, MaxQuarantineFiles, MaxQuarantineBytes)));
        }

        return result;
    }

    /// <summary>
    /// WriteArchive uses this to choose plain text masking for reason files and JSON-aware
    /// sanitizing for signal files.
    /// </summary>
    private static bool IsReasonFile(string name)
        => name.EndsWith(ReasonSuffix, StringComparison.Ordinal);

    /// <summary>
    /// A reason file sits next to its signal as the signal's full path plus the suffix. In the
    /// archive it takes the signal's name plus the suffix, and it reuses the signal's timestamp
    /// instead of its own.
    /// </summary>
    private static CandidateFile? FindReason(CandidateFile signal)
    {
        try
        {
            var info = new FileInfo(signal.FullPath + ReasonSuffix);
            return info.Exists
                ? new CandidateFile(signal.Name + ReasonSuffix, info.FullName, info.Length, signal.LastWriteUtc)
                : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the text as a SignalEnvelope, masks each listed text field, and writes it back out
    /// indented, with Summary turned into an empty string when null. If parsing fails or returns
    /// null, the whole raw text is masked as one string instead.
    /// </summary>
    internal static string SanitizeSignal(string json)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<SignalEnvelope>(json);
            if (envelope != null)
            {
                envelope.Summary = Sanitize(envelope.Summary) ?? string.Empty;
                envelope.Details = Sanitize(envelope.Details);
                envelope.StackTrace = Sanitize(envelope.StackTrace);
                envelope.Route = Sanitize(envelope.Route);
                envelope.ErrorCode = Sanitize(envelope.ErrorCode);
                envelope.Metadata = Sanitize(envelope.Metadata);
                envelope.Os = Sanitize(envelope.Os);
                return JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true });
            }
        }
        catch (JsonException)
        {
        }

        return Sanitize(json) ?? string.Empty;
    }

    /// <summary>
    /// Null or empty values come back unchanged. Any other value is masked by LogMasking first and
    /// then collapsed.
    /// </summary>
    private static string? Sanitize(string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            return EnvironmentSnapshotCollector.Collapse(LogMasking.Sanitize(value));
        }

        return value;
    }

    private static void WriteArchive(
        string destinationPath,
        IReadOnlyList<CandidateFile> included,
        IReadOnlyList<CandidateFile> quarantined,
        List<SupportBundleEntry> entries)
    {
        // The directory part is empty when the destination is a bare file name, and then there is
        // nothing to create.
        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileMode.Create overwrites any existing bundle at this path.
        using var underlying = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(underlying, ZipArchiveMode.Create);

        foreach (var file in included)
        {
            // The zip entry is created before the source is read. When the copy fails, that entry
            // stays in the archive and only its manifest line is switched to excluded.
            var zipEntry = zip.CreateEntry(file.Name, CompressionLevel.Optimal);
            zipEntry.LastWriteTime = new DateTimeOffset(file.LastWriteUtc, TimeSpan.Zero);
            try
            {
                using var destination = zipEntry.Open();
                using var source = OpenShared(file.FullPath);
                source.CopyTo(destination);
            }
            catch (IOException ex)
            {
                ReplaceWithExcluded(entries, file, Excluded(file, LocalizationService.Instance.GetString(LocalizationKeys.SupportBundleReadSkindped, ex.Message)));
            }
        }

        foreach (var file in quarantined)
        {
            try
            {
                // Quarantine files are read whole as text and rewritten after masking. They are
                // never copied byte for byte.
                var raw = File.ReadAllText(file.FullPath);
                var content = IsReasonFile(file.Name) ? Sanitize(raw) ?? string.Empty : SanitizeSignal(raw);
                WriteTextEntry(zip, file.Name, file.LastWriteUtc, content);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ReplaceWithExcluded(entries, file, Excluded(file, LocalizationService.Instance.GetString(LocalizationKeys.SupportBundleReadSkindped, ex.Message)));
            }
        }

        // The manifest is written last so it reflects the entries that were switched to excluded
        // by read failures above.
        using (var manifestStream = zip.CreateEntry(Manifest, CompressionLevel.Optimal).Open())
        using (var writer = new StreamWriter(manifestStream))
        {
            WriteManifest(writer, entries);
        }
    }

    private static void WriteTextEntry(ZipArchive zip, string name, DateTime lastWriteUtc, string content)
    {
        var zipEntry = zip.CreateEntry(name, CompressionLevel.Optimal);
        zipEntry.LastWriteTime = new DateTimeOffset(lastWriteUtc, TimeSpan.Zero);
        using var writer = new StreamWriter(zipEntry.Open());
        writer.Write(content);
    }

    /// <summary>
    /// Replaces the first entry whose name matches without regard to case. If nothing matches, the
    /// list is left unchanged.
    /// </summary>
    private static void ReplaceWithExcluded(List<SupportBundleEntry> entries, CandidateFile file, SupportBundleEntry replacement)
    {
        for (var i = 0; i < entries.Count; i++)
        {
            if (string.Equals(entries[i].Name, file.Name, StringComparison.OrdinalIgnoreCase))
            {
                entries[i] = replacement;
                return;
            }
        }
    }

    /// <summary>
    /// Lists included entries first and then skipped ones with their reasons. When nothing was
    /// skipped, the second section is a single line instead.
    /// </summary>
    private static void WriteManifest(TextWriter writer, IReadOnlyList<SupportBundleEntry> entries)
    {
        writer.WriteLine("IxveLor — support bundle manifest");
        writer.WriteLine("criado em: " + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        writer.WriteLine();
        writer.WriteLine("== incluídos ==");
        foreach (var entry in entries.Where(e => e.Included))
        {
            writer.WriteLine($"  {entry.Name}  ({entry.SizeBytes} bytes)  {entry.LastWriteUtc:o}");
        }

        var skipped = entries.Where(e => !e.Included).ToList();
        writer.WriteLine();
        if (skipped.Count == 0)
        {
            writer.WriteLine("nenhum arquivo ignorado");
            return;
        }

        writer.WriteLine("== ignorados ==");
        foreach (var entry in skipped)
        {
            writer.WriteLine($"  {entry.Name}  ({entry.SizeBytes} bytes)  motivo: {entry.ExcludedReason}");
        }
    }

    /// <summary>
    /// These share flags let the method read logs that another process is still writing to,
    /// renaming or deleting.
    /// </summary>
    private static FileStream OpenShared(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

    /// <summary>
    /// For quarantine files the caller passes the raw size as packedBytes, because those files are
    /// never test-compressed.
    /// </summary>
    private static SupportBundleEntry Included(CandidateFile file, long packedBytes)
        => new(file.Name, file.SizeBytes, file.LastWriteUtc, true, packedBytes, null);

    private static SupportBundleEntry Excluded(CandidateFile file, string reason)
        => new(file.Name, file.SizeBytes, file.LastWriteUtc, false, 0, reason);

    /// <summary>
    /// The flag separates entries dropped for budget reasons from entries dropped because of read
    /// errors.
    /// </summary>
    private static SupportBundleEntry ExcludedByCeiling(CandidateFile file, string reason)
        => new(file.Name, file.SizeBytes, file.LastWriteUtc, false, 0, reason, ExcludedByCeiling: true);

    /// <summary>
    /// Name is the path inside the archive, and FullPath is the location on disk.
    /// </summary>
    private sealed record CandidateFile(string Name, string FullPath, long SizeBytes, DateTime LastWriteUtc);

    public sealed record SupportBundleEntry(
        string Name,
        long SizeBytes,
        DateTime LastWriteUtc,
        bool Included,
        long PackedBytes,
        string? ExcludedReason,
        bool ExcludedByCeiling = false);

    public sealed record SupportBundleResult(
        string Path,
        long ArchiveBytes,
        long CeilingBytes,
        IReadOnlyList<SupportBundleEntry> Entries)
    {
        public IEnumerable<SupportBundleEntry> Included => Entries.Where(e => e.Included);

        public IEnumerable<SupportBundleEntry> Skipped => Entries.Where(e => !e.Included);

        /// <summary>
        /// Also true when Entries is empty, since All returns true for an empty sequence.
        /// </summary>
        public bool IsEmpty => Entries.All(e => !e.Included);

        public bool HasSkipped => Entries.Any(e => !e.Included);
    }
}
