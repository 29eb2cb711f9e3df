using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IxveLor.Infrastructure.Installation.Installers;

/// <summary>
/// Append-only filesystem ledger for protection bypasses. Each
/// bypass becomes a single timestamped JSON file under
/// <c>{ledgerDirectory}/bypass-{yyyyMMdd-HHmmss-fff}-{guid}.json</c>;
/// readers walk the directory and aggregate.
///
/// **Why a directory, not a single file:** append-only semantics
/// without locking concerns. Two processes writing simultaneously
/// both succeed without coordinating.
///
/// **IO is best-effort:** the ledger is forensics, not load-bearing.
/// A disk-full condition silently drops bypass entries rather than
/// failing the install action that triggered them. Read returns
/// empty list when the directory is missing or unreadable.
///
/// Pairs with <see cref="ProtectionBypass"/>.
/// </summary>
public sealed class ProtectionBypassLedger
{
    /// <summary>
    /// Indentation is only for people reading the files by hand. Read does not depend on it.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>Filename pattern writer and reader both honour.</summary>
    public const string FilePattern = "bypass-*.json";

    private readonly string _directory;

    /// <summary>
    /// Construct a ledger bound to one directory. The directory is
    /// created on first <see cref="Record"/> call.
    /// </summary>
    public ProtectionBypassLedger(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        _directory = directory;
    }

    /// <summary>The directory this ledger writes to / reads from.</summary>
    public string Directory => _directory;

    /// <summary>
    /// True when one or more bypass entries exist. False when the
    /// directory doesn't exist or contains no matching pattern.
    /// </summary>
    public bool IsRed => EnumerateEntryFiles().Count > 0;

    /// <summary>
    /// Write one ledger entry. Best-effort; failures are swallowed so a
    /// disk-full condition can't fail the user's install action.
    /// </summary>
    public void Record(ProtectionBypass bypass)
    {
        ArgumentNullException.ThrowIfNull(bypass);
        try
        {
            // This is a no-op when the directory already exists, so every call can safely repeat
            // it.
            System.IO.Directory.CreateDirectory(_directory);
            // An unset timestamp is filled in on the caller's own object, so the caller sees the
            // same value that went into the filename.
            if (bypass.OccurredAtUtc == default)
            {
                bypass.OccurredAtUtc = DateTime.UtcNow;
            }
            // The timestamp fields are fixed-width and zero-padded, so ordinal filename order
            // matches chronological order. The 32-hex-digit GUID keeps two entries written in the
            // same millisecond, even by different processes, from sharing a name.
            string fileName = $"bypass-{bypass.OccurredAtUtc:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json";
            string path = Path.Combine(_directory, fileName);
            // CreateNew never overwrites. If the name somehow exists, the IOException is swallowed
            // below and the entry is dropped.
            using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var sw = new StreamWriter(fs);
            sw.Write(JsonSerializer.Serialize(bypass, s_jsonOptions));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Read all bypass entries currently on disk. Entries are returned
    /// in ordinal filename order (= chronological by
    /// <see cref="ProtectionBypass.OccurredAtUtc"/>, plus the GUID
    /// suffix as tie-break). Malformed JSON files are skipped.
    /// </summary>
    public List<ProtectionBypass> Read()
    {
        var results = new List<ProtectionBypass>();
        foreach (string path in EnumerateEntryFiles())
        {
            try
            {
                string json = File.ReadAllText(path);
                // Default options are enough because the attributes fix the property names. A file
                // holding only the JSON literal null yields null and is skipped.
                var entry = JsonSerializer.Deserialize<ProtectionBypass>(json);
                if (entry is not null)
                {
                    results.Add(entry);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }
        }
        return results;
    }

    private List<string> EnumerateEntryFiles()
    {
        try
        {
            if (!System.IO.Directory.Exists(_directory))
            {
                // A missing directory means no bypass has been recorded yet, which is not an
                // error. IsRed is then false.
                return new List<string>();
            }
            string[] files = System.IO.Directory.GetFiles(_directory, FilePattern);
            // GetFiles returns names in no guaranteed order. Sorting here gives Read its
            // chronological order and its GUID tie-break.
            Array.Sort(files, StringComparer.Ordinal);
            return files.ToList();
        }
        catch (IOException)
        {
            return new List<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }
}
