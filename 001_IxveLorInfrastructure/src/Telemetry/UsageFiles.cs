namespace IxveLor.Infrastructure.Telemetry;

using SharedPaths = IxveLor.Infrastructure.SharedSettings.SharedPaths;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class UsageFileRecord
{
    public string ProductKey { get; internal set; } = string.Empty;
    public string ProductVersion { get; internal set; } = string.Empty;
    public string Day { get; internal set; } = string.Empty;
    public string SdkVersion { get; internal set; } = string.Empty;
    public DateTime? UpdatedAtUtc { get; internal set; }
    public Dictionary<string, long> Counts { get; internal set; } = new();
    internal string Path { get; set; } = string.Empty;
}

public sealed class UsageGroup
{
    public string Slot { get; internal set; } = string.Empty;
    public List<UsageFileRecord> Files { get; } = new();
    public string ProductKey { get; internal set; } = string.Empty;
    public string ProductVersion { get; internal set; } = string.Empty;
    public string Day { get; internal set; } = string.Empty;
    public string SdkVersion { get; internal set; } = string.Empty;
    public Dictionary<string, long> Counts { get; } = new();
    public string SumHash { get; internal set; } = string.Empty;
}

/// <summary>
/// Sent state for one (user slot, product, version, day): the report ID and revision that
/// were sent, and the SumHash over exactly the aggregate that was sent.
/// </summary>
public sealed class UsageSentEntry
{
    [JsonPropertyName("reportId")]
    public Guid ReportId { get; set; }

    [JsonPropertyName("revision")]
    public int Revision { get; set; }

    [JsonPropertyName("sentHash")]
    public string SentHash { get; set; } = string.Empty;

    [JsonPropertyName("sentAtUtc")]
    public DateTime SentAtUtc { get; set; }
}

/// <summary>
/// File protocol for usage records: per-user slots under
/// &lt;local root&gt;\telemetry\usage\&lt;slot&gt;\&lt;productdir&gt;\&lt;day&gt;.json.
/// </summary>
public static class UsageFiles
{
    private const string TelemetryDirectoryName = "telemetry";
    private const string UsageDirectoryName = "usage";
    private const string SentStateFileName = "sent-state.json";
    private const string NoneSlot = "u-none";
    internal const int UsageRetentionDays = 35;
    internal const int UsageMaxKeptErrorDays = 7;
    internal const int UsageFutureDrift = 40;
    private const string NoneClaimFileName = "none-claim.json";

    private static string root => Path.Combine(SharedPaths.LocalRoot, TelemetryDirectoryName);
    internal static string UsageRoot => Path.Combine(root, UsageDirectoryName);
    internal static string SentStatePath => Path.Combine(root, SentStateFileName);
    internal static string NoneClaimPath => Path.Combine(root, NoneClaimFileName);

    public static List<string> UserSlots(Guid userId) => new()
    {
        "u-" + userId.ToString("N"),
        NoneSlot,
    };

    public static string ProductDirName(string productKey)
    {
        using var sha = SHA256.Create();
        // Upper-casing first makes product keys that differ only in case map to the same
        // directory.
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(productKey.ToUpperInvariant()));
        // Only the first 16 of the 32 hash bytes are used, giving a 32-character lowercase hex
        // name.
        return BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>Owner GUID claimed by the current machine user for the u-none bucket, or null if unclaimed.</summary>
    public static Guid? NoneClaimOwner()
    {
        try
        {
            if (!File.Exists(NoneClaimPath)) { return null; }
            using var document = JsonDocument.Parse(File.ReadAllBytes(NoneClaimPath));
            return document.RootElement.TryGetProperty("owner", out var owner)
                && owner.ValueKind == JsonValueKind.String
                && Guid.TryParse(owner.GetString(), out var guid)
                ? guid
                : null;
        }
        catch (Exception)
        {
            // An unreadable or malformed claim reads as unclaimed, which lets ReportSlots include
            // u-none for any user.
            return null;
        }
    }

    /// <summary>
    /// Claims u-none for the given user in the telemetry directory. Returns the owner after the
    /// attempt (the existing claim wins; null when no claim could be established).
    /// </summary>
    public static Guid? ClaimNone(Guid userId)
    {
        // An existing claim always wins; this call never replaces another user's claim.
        var existing = NoneClaimOwner();
        if (existing is not null) { return existing; }
        try
        {
            Directory.CreateDirectory(root);
            var claim = "{\"formatVersion\":1,\"owner\":\"" + userId.ToString("D")
                + "\",\"claimedAtUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
            // The existence check and this write are separate steps, so two users claiming at once
            // can both write, and the last write decides the owner.
            File.WriteAllText(NoneClaimPath, claim);
            return userId;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Report sources for the current user: its own slot plus u-none ONLY when unowned or owned by this user.</summary>
    public static List<string> ReportSlots(Guid userId)
    {
        var slots = new List<string> { "u-" + userId.ToString("N") };
        var owner = NoneClaimOwner();
        // Without a readable claim every user reports u-none, so the claim keeps a shared bucket
        // from being reported by several users.
        if (owner is null || owner == userId) { slots.Add(NoneSlot); }
        return slots;
    }

    /// <summary>
    /// Deletes files in the source slot that also exist in another of the allowed slots with an
    /// equal or newer last write time. Does nothing when the source slot is not allowed.
    /// </summary>
    private static void RemoveSupersededSlotFiles(IReadOnlyList<string> allowedSlots, string sourceSlot)
    {
        if (!allowedSlots.Contains(sourceSlot)) { return; }
        var sourceRoot = Path.Combine(UsageRoot, sourceSlot);
        if (!Directory.Exists(sourceRoot)) { return; }
        foreach (var productDir in Directory.EnumerateDirectories(sourceRoot))
        {
            foreach (var file in Directory.EnumerateFiles(productDir, "*.json"))
            {
                var fileName = Path.GetFileName(file);
                foreach (var slot in allowedSlots)
                {
                    if (slot == sourceSlot) { continue; }
                    var other = Path.Combine(UsageRoot, slot, Path.GetFileName(productDir), fileName);
                    if (!File.Exists(other)) { continue; }
                    var sourceWrite = File.GetLastWriteTimeUtc(file);
                    // Equal write times also delete the source, so of two copies written at the
                    // same instant the non-source one survives.
                    if (File.GetLastWriteTimeUtc(other) >= sourceWrite)
                    {
                        DeleteFile(file);
                    }
                    // Only the first other slot holding the same product and day is compared; when
                    // that copy is older, the source file is kept and no further slots are
                    // checked.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Moves u-none files whose open-date lies in [oldestDay, beforeDay) into the user's own slot.
    /// When the own slot already holds a file for the same day, both are merged by per-metric maximum.
    /// </summary>
    public static int AdoptNoneFiles(string ownSlot, string oldestDay, string beforeDay)
    {
        // ownSlot == NoneSlot: nothing to adopt.
        if (string.Equals(ownSlot, NoneSlot, StringComparison.Ordinal)) { return 0; }
        var noneRoot = Path.Combine(UsageRoot, NoneSlot);
        if (!Directory.Exists(noneRoot)) { return 0; }
        // Superseded u-none copies are removed before adopting, so a stale u-none file cannot be
        // merged over a newer own-slot file.
        RemoveSupersededSlotFiles(new[] { ownSlot, NoneSlot }, NoneSlot);
        var adopted = 0;
        string[] productDirs;
        try { productDirs = Directory.GetDirectories(noneRoot); }
        catch (Exception) { return 0; }
        foreach (var productDir in productDirs)
        {
            string[] files;
            try { files = Directory.GetFiles(productDir, "*.json"); }
            catch (Exception) { continue; }
            foreach (var file in files)
            {
                var record = ReadRecord(file);
                if (record is null) { continue; }
                // In-range files only; others stay where they are.
                if (string.CompareOrdinal(record.Day, oldestDay) < 0
                    || string.CompareOrdinal(record.Day, beforeDay) >= 0) { continue; }
                // The product directory name is carried over unchanged, so adopted files land
                // under the same hashed product folder in the own slot.
                var dest = Path.Combine(UsageRoot, ownSlot, productDir.Substring(noneRoot.Length + 1), Path.GetFileName(file));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    if (!File.Exists(dest))
                    {
                        File.Move(file, dest);
                        adopted++;
                        continue;
                    }
                    var existing = ReadRecord(dest);
                    if (existing is null)
                    {
                        // An unreadable destination is overwritten by the readable u-none file
                        // instead of blocking adoption.
                        File.Move(file, dest, true);
                        adopted++;
                        continue;
                    }
                    // The stored counts are cumulative totals, so the per-metric maximum of both
                    // files is taken as the merged total.
                    var counts = new Dictionary<string, long>(record.Counts, StringComparer.Ordinal);
                    foreach (var metric in existing.Counts)
                    {
                        // Maximum rather than sum, because both files hold running totals for the
                        // same day; for example 5 and 8 merge to 8, not 13.
                        counts[metric.Key] = counts.TryGetValue(metric.Key, out var c) ? Math.Max(c, metric.Value) : metric.Value;
                    }
                    // The merged file takes product, version, day and sdk from the u-none record
                    // and a fresh updatedAtUtc, which makes it newer than any sent state for it.
                    AtomicWrite(dest, RenderRecord(record, counts));
                    DeleteFile(file);
                    adopted++;
                }
                catch (IOException) { /* next sync retries */ }
                catch (UnauthorizedAccessException) { }
            }
        }
        return adopted;
    }

    private static string RenderRecord(UsageFileRecord record, Dictionary<string, long> counts)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("formatVersion", 1);
            writer.WriteString("productKey", record.ProductKey);
            writer.WriteString("productVersion", record.ProductVersion);
            writer.WriteString("openDateUtc", record.Day);
            writer.WriteString("sdkVersion", record.SdkVersion);
            writer.WriteString("updatedAtUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            writer.WriteStartObject("counts");
            foreach (var (key, value) in counts.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                writer.WriteNumber(key, value);
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Collects all records from the slot directories and groups them per (product, version, day).</summary>
    public static List<UsageGroup> CollectGroups(IReadOnlyList<string> userSlots)
    {
        // Clearing superseded u-none copies first keeps the same day from being counted twice when
        // both slots are collected.
        RemoveSupersededSlotFiles(userSlots, NoneSlot);
        var records = new List<UsageFileRecord>();
        foreach (var slot in userSlots)
        {
            var slotRoot = Path.Combine(UsageRoot, slot);
            if (!Directory.Exists(slotRoot)) { continue; }
            string[] productDirs;
            try { productDirs = Directory.GetDirectories(slotRoot); }
            catch (Exception) { continue; }
            foreach (var productDir in productDirs)
            {
                string[] files;
                try { files = Directory.GetFiles(productDir, "*.json"); }
                catch (Exception) { continue; }
                foreach (var file in files)
                {
                    var record = ReadRecord(file);
                    if (record is not null) { records.Add(record); }
                }
            }
        }
        // Records of all slots merge into one group per identity; the first non-u-none slot in
        // slot order labels the groups, u-none only as the fallback.
        var defaultSlot = userSlots.FirstOrDefault(s => !string.Equals(s, NoneSlot, StringComparison.Ordinal)) ?? NoneSlot;
        return Group(records, defaultSlot);
    }

    private static bool IsValidDay(string day)
    {
        // The length and dash checks reject shapes the exact parse might otherwise accept, keeping
        // ordinal day comparisons valid.
        if (day.Length != 10 || day[4] != '-' || day[7] != '-') { return false; }
        return DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    public static UsageFileRecord? ReadRecord(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var productKey = root.TryGetProperty("productKey", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            var day = root.TryGetProperty("openDateUtc", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
            // A record needs a product key and a valid yyyy-MM-dd day; without them the file is
            // skipped rather than grouped under a blank identity.
            if (string.IsNullOrEmpty(productKey) || string.IsNullOrEmpty(day) || !IsValidDay(day!)) { return null; }

            var counts = new Dictionary<string, long>(StringComparer.Ordinal);
            if (root.TryGetProperty("counts", out var countsEl) && countsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var counter in countsEl.EnumerateObject())
                {
                    // Non-numeric, fractional or out-of-range values become 0 and, like negatives,
                    // are dropped.
                    var value = counter.Value.ValueKind == JsonValueKind.Number && counter.Value.TryGetInt64(out var l) ? l : 0L;
                    if (value <= 0) { continue; }
                    // Keys are upper-cased, so names differing only in case add up into one
                    // metric.
                    var key = counter.Name.ToUpperInvariant();
                    counts[key] = counts.TryGetValue(key, out var existing) ? existing + value : value;
                }
            }

            return new UsageFileRecord
            {
                Path = path,
                ProductKey = productKey!,
                ProductVersion = root.TryGetProperty("productVersion", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty,
                Day = day!,
                SdkVersion = root.TryGetProperty("sdkVersion", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? string.Empty : string.Empty,
                UpdatedAtUtc = root.TryGetProperty("updatedAtUtc", out var u) && u.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(u.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var updated)
                    ? updated : null,
                Counts = counts,
            };
        }
        catch (Exception)
        {
            // ignore corrupt or half-written files
            return null;
        }
    }

    private static List<UsageGroup> Group(List<UsageFileRecord> records, string defaultSlot)
    {
        var groups = new List<UsageGroup>();
        // Grouping ignores the slot, so files of the own slot and u-none for the same identity are
        // merged into one group.
        foreach (var grouped in records.GroupBy(r => r.ProductKey + "|" + r.ProductVersion + "|" + r.Day))
        {
            var first = grouped.First();
            var group = new UsageGroup
            {
                Slot = defaultSlot,
                ProductKey = first.ProductKey,
                ProductVersion = first.ProductVersion,
                Day = first.Day,
            };
            foreach (var record in grouped)
            {
                group.Files.Add(record);
                // The first non-empty sdk version in record order wins; later differing values are
                // ignored.
                if (string.IsNullOrEmpty(group.SdkVersion) && !string.IsNullOrEmpty(record.SdkVersion))
                {
                    group.SdkVersion = record.SdkVersion;
                }

                foreach (var counter in record.Counts)
                {
                    // Counts from separate files are merged by maximum, as when adopting into one
                    // file, because each file holds a running total for the same day.
                    group.Counts[counter.Key] = group.Counts.TryGetValue(counter.Key, out var existing) ? Math.Max(existing, counter.Value) : counter.Value;
                }
            }

            group.SumHash = SumHash(group);
            groups.Add(group);
        }

        return groups;
    }

    /// <summary>
    /// SumHash = SHA-256 over productKey|productVersion|day|K1=V1;…sorted by key.
    /// </summary>
    public static string SumHash(UsageGroup group)
    {
        // Ordinal key order and invariant number formatting make the hash independent of
        // dictionary order and culture, so equal aggregates always give equal hashes.
        var pairs = group.Counts.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
        // An empty Counts still hashes, with the payload ending in a trailing "|".
        var payload = group.ProductKey + "|" + group.ProductVersion + "|" + group.Day + "|" + string.Join(";", pairs);
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", string.Empty).ToLowerInvariant();
    }

    public static Dictionary<string, UsageSentEntry> ReadSentState()
    {
        var entries = new Dictionary<string, UsageSentEntry>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(SentStatePath)) { return entries; }
            using var document = JsonDocument.Parse(File.ReadAllBytes(SentStatePath));
            // Only the formatVersion-2 shape counts. Any other formatVersion is treated as no
            // state, so the caller rewrites a fresh formatVersion-2 file.
            var state = JsonSerializer.Deserialize<SentStateDocument>(document.RootElement.GetRawText());
            // A missing formatVersion deserializes to the default of 2 and is accepted.
            if (state is null || state.FormatVersion != 2) { return entries; }
            foreach (var pair in state.Entries)
            {
                entries[pair.Key] = pair.Value;
            }
        }
        catch (Exception)
        {
            // best effort: a corrupt state file only costs a re-send (fail-safe upwards)
        }

        return entries;
    }

    /// <summary>Persists the full state (callers merge first so no key ever vanishes).</summary>
    public static void WriteSentState(Dictionary<string, UsageSentEntry> entries)
    {
        Directory.CreateDirectory(root);
        // The entries are copied into a new dictionary before serializing.
        var document = new SentStateDocument { Entries = new Dictionary<string, UsageSentEntry>(entries, StringComparer.Ordinal) };
        var json = JsonSerializer.Serialize(document);
        AtomicWrite(SentStatePath, json);
    }

    /// <summary>Writes via a unique temp file plus an atomic same-file replace (File.Move(overwrite) maps to MOVEFILE_REPLACE_EXISTING).</summary>
    private static void AtomicWrite(string destination, string content)
    {
        // A random suffix keeps concurrent writers from sharing one temp file.
        var tempPath = destination + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            File.WriteAllText(tempPath, content);
            File.Move(tempPath, destination, true);
        }
        finally
        {
            // After a successful move the temp path no longer exists; this only cleans up when the
            // write or move failed.
            try { File.Delete(tempPath); }
            catch { }
        }
    }

    public static string SentKey(string userSlot, string productKey, string productVersion, string day) =>
        userSlot + "|" + productKey + "|" + productVersion + "|" + day;

    /// <summary>
    /// Deletes files of one product from the given slots whose exact (slot, product, version, day)
    /// identity has no sent state, or whose sent state is older than the file's last update.
    /// Files already sent and not updated since are kept.
    /// </summary>
    public static int DeleteUnsentProductFiles(IReadOnlyList<string> slots, string productKey, IReadOnlyDictionary<string, UsageSentEntry> sentState)
    {
        var productDir = ProductDirName(productKey);
        var deleted = 0;
        foreach (var slot in slots)
        {
            var dir = Path.Combine(UsageRoot, slot, productDir);
            if (!Directory.Exists(dir)) { continue; }
            string[] files;
            try { files = Directory.GetFiles(dir, "*.json"); }
            catch (Exception) { continue; }
            var keySlot = KeySlotOf(slot);
            foreach (var file in files)
            {
                var record = ReadRecord(file);
                if (record is null) { continue; }
                // Sent keys use the owning slot, so u-none files are looked up under the claim
                // owner's slot, not under u-none.
                var sentExact = sentState.TryGetValue(SentKey(keySlot, productKey, record.ProductVersion, record.Day), out var sent) ? sent : null;
                // A file counts as resolved only when its sent state is at least as new as its
                // last update; a file with no updatedAtUtc compares against DateTime.MinValue, so
                // any sent entry resolves it.
                var sentResolved = sentExact is not null && sentExact.SentAtUtc >= (record.UpdatedAtUtc ?? DateTime.MinValue);
                if (sentResolved) { continue; }
                DeleteFile(file);
                deleted++;
            }
        }

        return deleted;
    }

    /// <summary>Resolved sent state is identified by the owning (non-u-none) slot; u-none maps to its claim owner.</summary>
    public static string KeySlotOf(string dirSlot)
    {
        // Non-u-none slots are their own key; u-none stays u-none only while unclaimed.
        if (!string.Equals(dirSlot, NoneSlot, StringComparison.Ordinal)) { return dirSlot; }
        var owner = NoneClaimOwner();
        return owner is null ? NoneSlot : "u-" + owner.Value.ToString("N");
    }

    public static void DeleteGroupFiles(UsageGroup group)
    {
        foreach (var record in group.Files)
        {
            // Deleting by each record's stored path removes files from every slot that fed the
            // group.
            DeleteFile(record.Path);
        }
    }

    public static void DeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) { File.Delete(path); }
        }
        catch (Exception)
        {
            // best effort
        }
    }

    private sealed class SentStateDocument
    {
        [JsonPropertyName("formatVersion")]
        public int FormatVersion { get; set; } = 2;

        [JsonPropertyName("entries")]
        public Dictionary<string, UsageSentEntry> Entries { get; set; } = new();
    }

}
