/*
 * Stores usage counts as JSON files under the machine's data directory, in
 * telemetry/usage/<consent status>/<key hash>/, each named from the day, the sanitized version and
 * the source instance. FilterCounts checks and normalizes input before anything is written.
 * SaveRecord writes a record through WriteTextAtomic, while ReadStoredCounts and ReadCounts read
 * the counts member back through LoadJsonFile, which returns null for missing files and retries
 * once on a sharing conflict. MergePendingFiles and MoveFiles move one source instance's files
 * between consent folders.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using App.Json;
using App.Strings;
using IxveLor.SDK;

namespace Licensing;

/// <summary>
/// File store for usage counts: one JSON record per consent status, product key hash,
/// local day, product version and source instance.
/// </summary>
internal static class TelemetryFiles
{
    /// <summary>Value of the schema field on every record.</summary>
    internal const int SchemaVersion = 1;

    /// <summary>Max characters for one count key.</summary>
    internal const int MaxKeyLength = 64;

    /// <summary>Cap on the number of distinct counts kept per call.</summary>
    internal const int MaxCommandCount = 500;

    /// <summary>
    /// FilterCounts drops values above this cap or below 1.
    /// </summary>
    internal const long MaxCountValue = 1000000L;

    /// <summary>Max characters for the product version.</summary>
    private const int MaxProductVersionLength = 32;

    private const string TelemetryFolderName = "telemetry";

    private const string UsageFolderName = "usage";

    /// <summary>
    /// Consent status used when there is no installation id; records under it sit in their own
    /// folder until merged.
    /// </summary>
    internal const string ConsentNone = "u-none";

    /// <summary>
    /// Filled on first use by GetCachedVersion and reused for every record this process saves.
    /// </summary>
    private static string? cachedVersion;

    /// <summary>The <c>telemetry</c> folder below this machine's data directory.</summary>
    internal static string GetRootFolder()
    {
        return Path.Combine(DataPaths.ResolveDataDirectory(), TelemetryFolderName);
    }

    /// <summary>First 16 bytes of the SHA-256 of the upper-cased <paramref name="s"/>, as lower-case hex.</summary>
    internal static string HashKey(string s)
    {
        using SHA256 sha = SHA256.Create();
        // Upper-casing first makes keys that differ only in case hash alike, so they share a
        // folder.
        byte[] data = sha.ComputeHash(Encoding.UTF8.GetBytes(s.ToUpperInvariant()));
        return BitConverter.ToString(data, 0, 16)
            .Replace(StringCache.GetString21(), string.Empty)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Record file path for <c>(productKey, day, version, sourceInstance, consentStatus)</c>.
    /// The directory is sharded by consent status, then by product-key hash.
    /// </summary>
    internal static string BuildFilePath(
        string productKey,
        DateTime localDay,
        string productVersion,
        string sourceInstance,
        string consentStatus)
    {
        string dayStr = localDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The version is sanitized so it cannot add directory separators to the file name.
        string safeVersion = SafeSegment(productVersion);
        string fileName = dayStr + StringCache.GetString21() + safeVersion + StringCache.GetString21()
            + sourceInstance + ".json";
        // The product key appears in the path only as its hash.
        return Path.Combine(GetRootFolder(), UsageFolderName, consentStatus, HashKey(productKey), fileName);
    }

    /// <summary>
    /// Merges this source instance's files recorded without consent into the folder of
    /// <paramref name="consentStatus"/>, keeping the larger count per key, then deletes them.
    /// </summary>
    internal static void MergePendingFiles(
        string productKey,
        string sourceInstance,
        string consentStatus)
    {
        // Looks only in the ConsentNone folder for this key; if that folder does not exist,
        // nothing happens.
        string sourceDir = Path.Combine(GetRootFolder(), UsageFolderName, ConsentNone, HashKey(productKey));
        if (!Directory.Exists(sourceDir))
        {
            return;
        }

        string destDir = Path.Combine(GetRootFolder(), UsageFolderName, consentStatus, HashKey(productKey));
        Directory.CreateDirectory(destDir);

        string fileSuffix = StringCache.GetString21() + sourceInstance + ".json";
        // The pattern matches only files ending in this source instance's suffix, so other
        // instances' pre-consent files stay where they are.
        foreach (string sourcePath in Directory.GetFiles(sourceDir, StringCache.GetString25() + fileSuffix))
        {
            string fileName = Path.GetFileName(sourcePath);
            string destPath = Path.Combine(destDir, fileName);
            // An unreadable source adds no counts, yet is still deleted once the destination is
            // written.
            Dictionary<string, long> merged = ReadCounts(sourcePath)
                ?? new Dictionary<string, long>(StringComparer.Ordinal);
            Dictionary<string, long>? existing = ReadCounts(destPath);
            if (existing != null)
            {
                foreach (KeyValuePair<string, long> pair in existing)
                {
                    // Overlapping keys keep the larger value, not the sum: source {OPEN: 3} and
                    // destination {OPEN: 5, SAVE: 1} give {OPEN: 5, SAVE: 1}.
                    merged[pair.Key] = merged.TryGetValue(pair.Key, out long prior)
                        ? Math.Max(prior, pair.Value)
                        : pair.Value;
                }
            }

            // The destination is written before the source is deleted; an exception from either
            // propagates to the caller.
            WriteText(destPath, BuildReportRecord(sourcePath, productKey, merged));
            File.Delete(sourcePath);
        }
    }

    /// <summary>
    /// Reads the record at path and copies the two members SaveRecord fills with product version
    /// and day, keeping its version member or falling back to SettingsSnapshotWriter.GetVersion;
    /// absent members become empty strings, and the timestamp is refreshed.
    /// </summary>
    private static string BuildReportRecord(
        string path,
        string productKey,
        Dictionary<string, long> commandCounts)
    {
        JsonCodec.JsonValue? existingRecord = LoadJsonFile(path);
        string sessionId = existingRecord?.GetMember(StringCache.GetString26()).AsString() ?? string.Empty;
        string userKey = existingRecord?.GetMember(StringCache.GetString27()).AsString() ?? string.Empty;
        return JsonCodec.Build(writer =>
        {
            writer.AddInt(StringCache.GetString33(), SchemaVersion);
            writer.AddString(StringCache.GetString86(), productKey);
            writer.AddString(StringCache.GetString26(), sessionId);
            writer.AddString(StringCache.GetString27(), userKey);
            writer.AddString(
                StringCache.GetString92(),
                existingRecord?.GetMember(StringCache.GetString92()).AsString() ?? SettingsSnapshotWriter.GetVersion());
            writer.AddDateTime(StringCache.GI(), DateTime.UtcNow);
            writer.AddIntMap(StringCache.GetString28(), commandCounts);
        });
    }

    internal static Dictionary<string, long>? ReadCounts(string path)
    {
        // Null when the file is missing or LoadJsonFile returns null, or when the counts member
        // has no members; members that are not numbers are skipped.
        Dictionary<string, JsonCodec.JsonValue>? members = LoadJsonFile(path)?.GetMember(StringCache.GetString28()).Members;
        if (members == null)
        {
            return null;
        }

        Dictionary<string, long> counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, JsonCodec.JsonValue> pair in members)
        {
            if (pair.Value.GetKind() == JsonCodec.JsonKind.Number)
            {
                counts[pair.Key] = pair.Value.AsLong(0L);
            }
        }

        return counts;
    }

    /// <summary>Replace every character that is not a letter, digit, '.', '-' or '+' with <c>_</c>.</summary>
    private static string SafeSegment(string value)
    {
        StringBuilder sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters, but versions that passed
            // FilterCounts hold only ASCII letters, digits, '.', '+' and '-', so they pass through
            // unchanged.
            sb.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '+' ? c : '_');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns null when the version is blank, longer than 32 characters or has characters other
    /// than ASCII letters, digits, '.', '+' and '-', or when the day is after today; Record then
    /// reports Invalid or NotConsented. Otherwise returns the accepted counts, empty when
    /// commandCounts is null.
    /// </summary>
    internal static Dictionary<string, long>? FilterCounts(
        DateTime localDay,
        string productVersion,
        IEnumerable<KeyValuePair<string, long>>? commandCounts,
        out int dropped)
    {
        dropped = 0;

        if (string.IsNullOrWhiteSpace(productVersion) ||
            productVersion.Length > MaxProductVersionLength ||
            !IsSafeAssemblyVersion(productVersion))
        {
            return null;
        }

        // Compared on the local calendar date, so today and any earlier day pass.
        DateTime today = DateTime.Now.Date;
        if (localDay.Date > today)
        {
            return null;
        }

        Dictionary<string, long> cleaned = new Dictionary<string, long>(StringComparer.Ordinal);
        if (commandCounts == null)
        {
            return cleaned;
        }

        foreach (KeyValuePair<string, long> kvp in commandCounts)
        {
            string? key = NormalizeKey(kvp.Key);
            // Each rejected pair adds one to dropped: a bad key, or a value outside 1 to
            // MaxCountValue.
            if (key == null || kvp.Value < 1 || kvp.Value > MaxCountValue)
            {
                dropped++;
                continue;
            }

            // The cap is checked before the duplicate merge, so once 500 distinct keys are held
            // even a repeat of an existing key is dropped.
            if (cleaned.Count >= MaxCommandCount)
            {
                dropped++;
                continue;
            }

            // Keys are already upper-cased, so 'open': 2 and 'OPEN': 3 merge into OPEN: 5.
            if (cleaned.TryGetValue(key, out long prior))
            {
                cleaned[key] = prior + kvp.Value;
            }
            else
            {
                cleaned[key] = kvp.Value;
            }
        }

        return cleaned;
    }

    private static bool IsSafeAssemblyVersion(string v)
    {
        foreach (char c in v)
        {
            if (!IsAsciiLetterOrDigit(c) && c != '.' && c != '+' && c != '-')
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsAsciiLetterOrDigit(char c)
    {
        // Explicit ranges keep these checks ASCII-only, unlike char.IsLetterOrDigit.
        return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
    }

    /// <summary>Reject keys outside ^[A-Za-z0-9_.:-]{1,64}$, then upper-case.</summary>
    private static string? NormalizeKey(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || raw.Length > MaxKeyLength)
        {
            return null;
        }

        foreach (char c in raw)
        {
            if (!IsAsciiLetterOrDigit(c) && c != '_' && c != '.' && c != ':' && c != '-')
            {
                return null;
            }
        }

        return raw.ToUpperInvariant();
    }

    private static string GetCachedVersion() => cachedVersion ??= SettingsSnapshotWriter.GetVersion();

    /// <summary>
    /// Moves this source instance's record files from the <paramref name="fromStatus"/> folder
    /// to the <paramref name="toStatus"/> folder, overwriting files already there.
    /// </summary>
    internal static void MoveFiles(
        string productKey,
        string sourceInstance,
        string fromStatus,
        string toStatus)
    {
        // Counts are not combined: a same-named destination file is replaced outright, unlike in
        // MergePendingFiles.
        string sourceDir = Path.Combine(GetRootFolder(), UsageFolderName, fromStatus, HashKey(productKey));
        if (!Directory.Exists(sourceDir))
        {
            return;
        }

        string destDir = Path.Combine(GetRootFolder(), UsageFolderName, toStatus, HashKey(productKey));
        Directory.CreateDirectory(destDir);

        string fileSuffix = StringCache.GetString21() + sourceInstance + ".json";
        foreach (string sourcePath in Directory.GetFiles(sourceDir, StringCache.GetString25() + fileSuffix))
        {
            string destPath = Path.Combine(destDir, Path.GetFileName(sourcePath));
            File.Move(sourcePath, destPath, true);
        }
    }

    /// <summary>
    /// Builds the record for (day, version) and atomically replaces its file. A write failure
    /// never throws: a diagnostic is written and <c>false</c> is returned.
    /// </summary>
    internal static bool SaveRecord(
        string productKey,
        DateTime localDay,
        string productVersion,
        string sourceInstance,
        string consentStatus,
        Dictionary<string, long> commandCounts,
        bool createDirectory)
    {
        // The JSON is built outside the try, so an exception from JsonCodec reaches the caller;
        // only the write is caught.
        string json = JsonCodec.Build(writer =>
        {
            writer.AddInt(StringCache.GetString33(), SchemaVersion);
            writer.AddString(StringCache.GetString86(), productKey);
            writer.AddString(StringCache.GetString26(), productVersion);
            writer.AddString(StringCache.GetString27(), localDay.ToString(StringCache.Gi(), CultureInfo.InvariantCulture));
            writer.AddString(StringCache.GetString92(), GetCachedVersion());
            writer.AddDateTime(StringCache.GI(), DateTime.UtcNow);
            writer.AddIntMap(StringCache.GetString28(), commandCounts);
        });
        try
        {
            // With createDirectory false the folder must already exist; UsageReporter passes true
            // on the first save after a new cache entry.
            WriteTextAtomic(
                BuildFilePath(productKey, localDay, productVersion, sourceInstance, consentStatus),
                json,
                createDirectory);
            return true;
        }
        catch (Exception ex)
        {
            IxveLorLicense.WriteDiagnostic(
                "[IxveLor] Telemetry write failed (non-fatal): " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    internal static Dictionary<string, long>? ReadStoredCounts(
        string productKey,
        DateTime localDay,
        string productVersion,
        string sourceInstance,
        string consentStatus)
    {
        // Same parsing as ReadCounts for the path BuildFilePath gives; null when the file is
        // absent, which callers replace with an empty map.
        Dictionary<string, JsonCodec.JsonValue>? members = LoadJsonFile(
            BuildFilePath(productKey, localDay, productVersion, sourceInstance, consentStatus))
            ?.GetMember(StringCache.GetString28()).Members;
        if (members == null)
        {
            return null;
        }

        Dictionary<string, long> counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, JsonCodec.JsonValue> pair in members)
        {
            if (pair.Value.GetKind() == JsonCodec.JsonKind.Number)
            {
                counts[pair.Key] = pair.Value.AsLong(0L);
            }
        }

        return counts;
    }

    internal static void WriteText(string path, string text)
    {
        WriteTextAtomic(path, text, true);
    }

    /// <summary>Writes <paramref name="text"/> to a temporary file, then moves it over <paramref name="path"/>.</summary>
    internal static void WriteTextAtomic(string path, string text, bool createDirectory)
    {
        if (createDirectory)
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        // The temporary name adds a suffix and 8 characters of a new GUID to the target path, so
        // concurrent writers to one path use different temporary files.
        string tempPath = path + StringCache.GetString30()
            + Guid.NewGuid().ToString(StringCache.GetString10()).Substring(0, 8);
        try
        {
            // Encoding.UTF8.GetBytes writes no byte-order mark. The temporary file sits in the
            // target's directory, and the overwriting move replaces the target in one step, so
            // readers see the old or the complete new file.
            File.WriteAllBytes(tempPath, Encoding.UTF8.GetBytes(text));
            File.Move(tempPath, path, true);
        }
        catch (Exception)
        {
            // Cleanup errors are ignored so the original exception is the one rethrown.
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
            }

            throw;
        }
    }

    /// <summary>Parses the JSON file at <paramref name="path"/>; retries once on a sharing conflict, returns <c>null</c> on failure.</summary>
    internal static JsonCodec.JsonValue? LoadJsonFile(string path)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            FileStream? stream = null;
            try
            {
                // Sharing Write and Delete lets another writer's replace or delete go ahead while
                // this read is open.
                stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, false))
                {
                    // The reader now owns the stream and disposes it; clearing the variable keeps
                    // the finally block from disposing it again.
                    stream = null;
                    return JsonCodec.Parse(reader.ReadToEnd());
                }
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // these earlier catches return null at once, without a retry.
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (IOException)
            {
                // Other IO errors, such as a sharing conflict during a replace, get one retry
                // after a 5 ms pause; a second failure returns null.
                if (attempt == 1)
                {
                    return null;
                }
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            finally
            {
                stream?.Dispose();
            }

            Thread.Sleep(5);
        }

        return null;
    }
}
