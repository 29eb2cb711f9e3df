/*
 * Keeps settings-sync state as files under a settings-sync folder in the shared local root. The
 * files are a session file, a device id, and per-user trees holding product bindings, an org
 * roster, per-space indexes with content-addressed blobs, outbox records with their .bin payloads,
 * saved conflict copies and a change counter. Every content write goes through WriteAtomic, which
 * writes a temp file beside the target and renames it over the target. Readers open files with
 * shared access and report a missing, unreadable or malformed file as null or an empty list.
 * Writing a space index or wiping a space bumps changes.seq after the space directory changes.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.CloudSettings;

/// <summary>
/// Holds no mutable state of its own. Every path is rebuilt on each call from
/// SharedPaths.LocalRoot, so a change to that root takes effect on the next call.
/// </summary>
public static class CloudSettingsStore
{
    private const string Subdir = "settings-sync";

    /// <summary>
    /// Stamped into session.json and index.json, and used as the default in DeviceWire.
    /// </summary>
    internal const int FORMAT_VERSION = 1;
    internal const string CHECKPOINT_FORMAT = "cloudSettings:1";

    /// <summary>Payload hard cap (5 MB).</summary>
    internal const long MAX_PAYLOAD_BYTES = 5L * 1024 * 1024;

    /// <summary>session.json state of a signed-in user.</summary>
    internal const string SessionStateSignedIn = ScopeNames.StateActive;

    /// <summary>Outbox ops: a write, a delete, or a marker to keep the local copy of a conflict.</summary>
    internal const string OutboxOpPut = "Put";
    internal const string OutboxOpDelete = "Delete";
    internal const string OutboxOpPreserveLocal = "PreserveLocal";

    /// <summary>Cached document states besides <see cref="CachedDoc.StateConverged"/>.</summary>
    internal const string CachedDocStateConflict = "Conflict";
    internal const string CachedDocStateOwnCloud = "OwnCloud";

    /// <summary>
    /// Case-insensitive names let a file written as "UserId" or "userid" still bind.
    /// IgnoreCondition.Never writes null properties explicitly, for example "selectedAccountId":
    /// null, instead of omitting them.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    // ---- Paths -------------------------------------------------------------

    private static string SyncRoot() => Path.Combine(SharedPaths.LocalRoot, Subdir);

    /// <summary>
    /// Layout: session.json and device.json sit directly in the sync root and are shared by all
    /// users. Everything else lives under a per-user "u-" folder.
    /// </summary>
    private static string SessionPath() => Path.Combine(SyncRoot(), "session.json");

    private static string DevicePath() => Path.Combine(SyncRoot(), "device.json");

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so the folder name is "u-" followed by 32
    /// characters.
    /// </summary>
    private static string UserRoot(Guid userId) => Path.Combine(SyncRoot(), "u-" + userId.ToString("N"));

    /// <summary>
    /// File name of a binding: the first 16 bytes of the SHA-256 of the upper-cased product key,
    /// as lowercase hex, plus <c>.json</c>.
    /// </summary>
    public static string BindingFileName(string productKey)
    {
        // A hash gives a fixed-length name that is safe on any file system whatever characters the
        // product key holds.
        using var sha = SHA256.Create();
        // Upper-casing first means keys that differ only in case, such as "abc" and "ABC", map to
        // the same binding file.
        byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(productKey.ToUpperInvariant()));
        // Only the first 16 of the 32 digest bytes are kept, giving 32 hex characters, so every
        // binding name is 37 characters long including ".json".
        string hex = BitConverter.ToString(digest, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
        return hex + ".json";
    }

    private static string BindingsDir(Guid userId) => Path.Combine(UserRoot(userId), "bindings");

    /// <summary>
    /// The name cannot be reversed to a key, which is why WriteBinding also stores the product key
    /// inside the file.
    /// </summary>
    private static string BindingPath(Guid userId, string productKey) => Path.Combine(BindingsDir(userId), BindingFileName(productKey));

    private static string OrgsPath(Guid userId) => Path.Combine(UserRoot(userId), "orgs.json");

    private static string SpacesRoot(Guid userId) => Path.Combine(UserRoot(userId), "spaces");

    /// <summary>
    /// Derives spaceDirName from a scope and its ids: a scope-specific prefix, then the primary id;
    /// organization scopes append "-" + the secondary id.
    /// </summary>
    public static string SpaceDirName(string scope, Guid primary, Guid? secondary)
    {
        // An unrecognised scope falls through to the generic "s-" prefix instead of throwing. For
        // example, a Team scope yields "st-" plus the 32-hex primary id.
        string prefix = scope switch
        {
            ScopeNames.Personal or ScopeNames.PersonalMulti => "sp-",
            ScopeNames.Team or ScopeNames.TeamMulti => "st-",
            ScopeNames.Organization or ScopeNames.OrganizationMulti => "so-",
            _ => "s-"
        };
        // Only the organization scopes carry the second id, giving "so-" + 32 hex + "-" + 32 hex.
        // A null secondary is formatted through GetValueOrDefault, so it does not throw.
        string tail = scope is ScopeNames.Organization or ScopeNames.OrganizationMulti
            ? primary.ToString("N") + "-" + secondary.GetValueOrDefault().ToString("N")
            : primary.ToString("N");
        return prefix + tail;
    }

    private static string SpaceDir(Guid userId, string spaceDirName) => Path.Combine(SpacesRoot(userId), spaceDirName);

    private static string BlobsDir(Guid userId, string spaceDirName) => Path.Combine(SpaceDir(userId, spaceDirName), "blobs");

    /// <summary>Content-addressed blob path, keyed exclusively by document hash (no id in the path).</summary>
    private static string BlobPath(Guid userId, string spaceDirName, string sha256Hex) => Path.Combine(BlobsDir(userId, spaceDirName), sha256Hex.ToLowerInvariant());

    private static string OutboxDir(Guid userId) => Path.Combine(UserRoot(userId), "outbox");

    private static string ChangesSeqPath(Guid userId) => Path.Combine(UserRoot(userId), "changes.seq");

    private static string ConflictsDir(Guid userId) => Path.Combine(UserRoot(userId), "conflicts");

    // ---- session.json ------------------------------------------------------

    /// <summary>Writes session.json: signed-in identity, effective tenant, panel liveness heartbeat.</summary>
    public static void WriteSession(Guid userId, Guid? selectedAccountId, Guid? activeOrgAccountId, bool signedIn)
    {
        // Features always holds the single settings-sync id. The heartbeat is stamped with the
        // current UTC time on every write.
        var w = new SessionWire
        {
            FormatVersion = FORMAT_VERSION,
            UserId = userId,
            SelectedAccountId = selectedAccountId,
            ActiveOrgAccountId = activeOrgAccountId,
            State = signedIn ? ScopeNames.StateActive : ScopeNames.StateSignedOut,
            Features = new List<string> { ScopeNames.FID_SETTINGS_SYNC },
            PanelHeartbeatUtc = DateTime.UtcNow
        };
        // The whole file is replaced, so fields of an earlier session that are not passed here are
        // not kept.
        WriteAtomic(SessionPath(), w);
    }

    /// <summary>Refreshes the session liveness heartbeat without changing identity fields.</summary>
    public static void TouchHeartbeat()
    {
        try
        {
            // Reads the current record so the identity fields are written back unchanged. Only
            // PanelHeartbeatUtc changes.
            SessionWire? current = ReadSession();
            if (current is null)
            {
                // With no session.json, or an unparseable one, there is nothing to refresh, and no
                // file is created.
                return;
            }
            current.PanelHeartbeatUtc = DateTime.UtcNow;
            WriteAtomic(SessionPath(), current);
        }
        catch (Exception)
        {
        }
    }

    public static SessionWire? ReadSession() => ReadJson<SessionWire>(SessionPath());

    public static void ClearSession()
    {
        try
        {
            // File.Delete does not throw for a missing file. Other failures, such as a locked
            // file, are swallowed, so sign-out cleanup never throws from here.
            File.Delete(SessionPath());
        }
        catch (Exception)
        {
        }
    }

    // ---- bindings ----------------------------------------------------------

    public static void WriteBinding(Guid userId, string productKey, Guid productId, Guid studioId)
    {
        // Creates the bindings folder and any missing parents up front. WriteAtomic would also
        // create the parent.
        Directory.CreateDirectory(BindingsDir(userId));
        var w = new BindingWire { ProductId = productId, StudioId = studioId, ProductKey = productKey };
        WriteAtomic(BindingPath(userId, productKey), w);
    }

    public static BindingWire? ReadBinding(Guid userId, string productKey) => ReadJson<BindingWire>(BindingPath(userId, productKey));

    /// <summary>
    /// Paths come back in ordinal order (see SafeListFiles), so repeated listings agree.
    /// </summary>
    public static List<string> ListBindings(Guid userId) => SafeListFiles(BindingsDir(userId), "*.json");

    public static BindingWire? ReadBindingFile(string path) => ReadJson<BindingWire>(path);

    /// <summary>All readable bindings under the user's tree, parsed.</summary>
    public static List<BindingWire> ReadAllBindings(Guid userId)
    {
        var list = new List<BindingWire>();
        foreach (string path in ListBindings(userId))
        {
            BindingWire? w = ReadBindingFile(path);
            // Files that are unreadable or do not parse as a binding are skipped silently rather
            // than failing the whole list.
            if (w is not null)
            {
                list.Add(w);
            }
        }
        return list;
    }

    // ---- orgs.json (rosters; cross-product) --------------------------------

    /// <summary>Writes the user's org roster (orgs.json).</summary>
    public static void WriteOrgs(Guid userId, List<OrgWire> orgs) => WriteAtomic(OrgsPath(userId), orgs);

    /// <summary>
    /// Null means orgs.json is missing or malformed, which is distinct from an empty roster "[]".
    /// </summary>
    public static List<OrgWire>? ReadOrgs(Guid userId) => ReadJson<List<OrgWire>>(OrgsPath(userId));

    // ---- per-space index and blobs -----------------------------------------

    /// <summary>
    /// Atomically writes a space directory's index: epoch, spaceVersion, joinedAtUtc and the
    /// cached documents, then bumps the change counter.
    /// </summary>
    public static void WriteSpaceIndex(Guid userId, string spaceDirName, Guid epoch, long spaceVersion,
        DateTime? joinedAtUtc, Dictionary<string, CachedDoc> documents)
    {
        string dir = SpaceDir(userId, spaceDirName);
        // Creating the blobs folder also creates the space directory, so the index write below has
        // its parent.
        Directory.CreateDirectory(BlobsDir(userId, spaceDirName));
        var wire = new IndexWire
        {
            FormatVersion = FORMAT_VERSION,
            Epoch = epoch,
            SpaceVersion = spaceVersion,
            JoinedAtUtc = joinedAtUtc,
            Documents = documents
        };
        // The index replaces the previous one as a whole. Documents missing from the dictionary
        // are dropped from the cache record.
        WriteAtomic(Path.Combine(dir, "index.json"), wire);
        // Bumped only after the index is in place, so a reader that sees the new counter value
        // finds the new index already written.
        BumpChangesSeq(userId);
    }

    public static IndexWire? ReadSpaceIndex(Guid userId, string spaceDirName) => ReadJson<IndexWire>(Path.Combine(SpaceDir(userId, spaceDirName), "index.json"));

    /// <summary>Writes a content-addressed blob into the space's <c>blobs</c> directory unless it already exists.</summary>
    public static void WriteBlob(Guid userId, string spaceDirName, string sha256Hex, byte[] content)
    {
        string dir = SpaceDir(userId, spaceDirName);
        Directory.CreateDirectory(BlobsDir(userId, spaceDirName));
        string path = BlobPath(userId, spaceDirName, sha256Hex);
        // The name is the content hash, so an existing file is taken to hold the same bytes and is
        // not rewritten. The hash is not recomputed here: callers must pass the hash of content.
        if (File.Exists(path))
        {
            return;
        }
        WriteAtomic(path, content);
    }

    /// <summary>
    /// Forgets a space directory's cache entirely: the whole directory — index and blobs — is removed.
    /// </summary>
    public static void WipeSpace(Guid userId, string spaceDirName)
    {
        try
        {
            string dir = SpaceDir(userId, spaceDirName);
            if (Directory.Exists(dir))
            {
                // A recursive delete removes the index, all blobs and any stray temp files
                // together.
                Directory.Delete(dir, recursive: true);
            }
        }
        catch (Exception)
        {
        }
        // Runs even when the directory was absent or the delete failed, so every wipe call
        // advances the counter.
        BumpChangesSeq(userId);
    }

    public static List<string> ListSpaceDirNames(Guid userId, string prefix)
    {
        var names = new List<string>();
        string root = SpacesRoot(userId);
        try
        {
            if (!Directory.Exists(root))
            {
                return names;
            }
            // The prefix selects one family of spaces, for example "st-" for team spaces. Names
            // come back in enumeration order, unsorted, and the list is empty when the spaces root
            // is missing or enumeration fails.
            names.AddRange(Directory.EnumerateDirectories(root, prefix + "*")
                .Select(Path.GetFileName)
                .Where(n => n is not null)!);
        }
        catch (Exception)
        {
        }
        return names;
    }

    /// <summary>Increments the change counter kept in changes.seq.</summary>
    public static void BumpChangesSeq(Guid userId)
    {
        try
        {
            Directory.CreateDirectory(UserRoot(userId));
            string path = ChangesSeqPath(userId);
            long current = 0;
            if (File.Exists(path))
            {
                // TryParse leaves current at 0 on a blank or garbled file. The trimmed text "41"
                // becomes 42, while garbage restarts the counter at 1.
                long.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out current);
            }
            // Binds to the string overload, not the generic JSON one, so the file holds bare
            // digits such as 42 rather than a quoted JSON string.
            WriteAtomic(path, (current + 1).ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
        }
    }

    // ---- outbox (writer-owned records) -------------------------------------

    /// <summary>Parses a trailing <c>-&lt;n&gt;</c> from a file name; absent or unparseable → 0.</summary>
    internal static int ParseSequence(string fileName)
    {
        string name = Path.GetFileNameWithoutExtension(fileName);
        int dash = name.LastIndexOf('-');
        // Uses the last dash. "put-7.json" gives "put-7" and then 7. "a-b.json" and "x-.json" fail
        // to parse and give 0, and a name without a dash also gives 0.
        if (dash >= 0 && int.TryParse(name.Substring(dash + 1), out int sequence))
        {
            return sequence;
        }
        return 0;
    }

    /// <summary>
    /// Wire form of one outbox .json record. Any payload sits in a .bin file with the same base
    /// name, read through ReadOutboxContent.
    /// </summary>
    public sealed class OutboxWire
    {
        [JsonPropertyName("formatVersion")]
        public int FormatVersion { get; set; }

        [JsonPropertyName("productKey")]
        public string ProductKey { get; set; } = string.Empty;

        [JsonPropertyName("scope")]
        public int Scope { get; set; }

        [JsonPropertyName("accountId")]
        public Guid? AccountId { get; set; }

        [JsonPropertyName("key")]
        public string Key { get; set; } = string.Empty;

        [JsonPropertyName("op")]
        public string Op { get; set; } = string.Empty;

        [JsonPropertyName("baseVersion")]
        public long? BaseVersion { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("createdAtUtc")]
        public DateTime? CreatedAtUtc { get; set; }

        [JsonPropertyName("hostProcessId")]
        public int HostProcessId { get; set; }

        [JsonPropertyName("sdkVersion")]
        public string? SdkVersion { get; set; }

        [JsonPropertyName("clientOpId")]
        public Guid? ClientOpId { get; set; }

        [JsonPropertyName("differences")]
        public List<DifferenceWire>? Differences { get; set; }
    }

    /// <summary>
    /// One differing field, with the local and cloud values as nullable strings.
    /// </summary>
    public sealed class DifferenceWire
    {
        [JsonPropertyName("field")]
        public string Field { get; set; } = string.Empty;

        [JsonPropertyName("local")]
        public string? Local { get; set; }

        [JsonPropertyName("cloud")]
        public string? Cloud { get; set; }
    }

    /// <summary>
    /// One outbox record. <see cref="Sequence"/> is parsed from a trailing <c>-&lt;n&gt;</c> in the
    /// file name; absent or unparseable → 0. Records order by createdAtUtc, then sequence.
    /// </summary>
    public sealed class OutboxFile
    {
        /// <summary>
        /// Nullable.Compare puts records with no createdAtUtc first. Two records created at the
        /// same instant, "a-2.json" and "a-10.json", order 2 before 10 numerically, not by file
        /// name.
        /// </summary>
        internal static readonly IComparer<OutboxFile> OutboxOrder = Comparer<OutboxFile>.Create(
            (a, b) =>
            {
                int byCreated = Nullable.Compare(a.Entry.CreatedAtUtc, b.Entry.CreatedAtUtc);
                if (byCreated != 0)
                {
                    return byCreated;
                }
                return a.Sequence.CompareTo(b.Sequence);
            });

        private readonly string _jsonPath;
        private readonly string _fileName;
        private readonly OutboxWire _entry;
        private readonly int _sequence;

        /// <summary>
        /// Internal, so records get built from a parsed file by ReadOutbox rather than by outside
        /// callers.
        /// </summary>
        internal OutboxFile(string jsonPath, string fileName, OutboxWire entry, int sequence)
        {
            _jsonPath = jsonPath;
            _fileName = fileName;
            _entry = entry;
            _sequence = sequence;
        }

        public string Path => _jsonPath;

        public string FileName => _fileName;

        public OutboxWire Entry => _entry;

        public int Sequence => _sequence;
    }

    /// <summary>
    /// Enumerates the outbox records, ordered by createdAtUtc, then by the parsed trailing
    /// <c>-&lt;n&gt;</c> sequence.
    /// </summary>
    public static List<OutboxFile> ReadOutbox(Guid userId)
    {
        var list = new List<OutboxFile>();
        string dir = OutboxDir(userId);
        try
        {
            if (!Directory.Exists(dir))
            {
                return list;
            }
            // Temp files end in ".tmp-" plus 8 characters, so a half-written record never matches
            // "*.json". Records that fail to parse are skipped.
            foreach (string path in Directory.EnumerateFiles(dir, "*.json"))
            {
                OutboxWire? w = ReadJson<OutboxWire>(path);
                if (w is not null)
                {
                    string name = System.IO.Path.GetFileName(path);
                    list.Add(new OutboxFile(path, name, w, ParseSequence(name)));
                }
            }
        }
        catch (Exception)
        {
        }
        // Sorting runs even after an enumeration failure, so any records gathered before it are
        // still returned in order.
        list.Sort(OutboxFile.OutboxOrder);
        return list;
    }

    /// <summary>
    /// The payload path swaps the extension: "put-7.json" reads "put-7.bin". A missing or
    /// unreadable .bin returns null, as does a record with no payload.
    /// </summary>
    public static byte[]? ReadOutboxContent(Guid userId, string jsonPath)
    {
        // The .bin is the same base name beside the record.
        string bin = Path.ChangeExtension(jsonPath, ".bin");
        try
        {
            return File.ReadAllBytes(bin);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void DeleteOutboxFile(string jsonPath)
    {
        // The record goes first. If the .bin delete then fails, ReadOutbox no longer lists the
        // record, and only an unreferenced .bin remains.
        SafeDelete(jsonPath);
        SafeDelete(Path.ChangeExtension(jsonPath, ".bin"));
    }

    /// <summary>
    /// Persists the content of a conflicting attempt as
    /// <c>u-&lt;userId N&gt;/conflicts/&lt;spaceDirName&gt;/&lt;sha&gt;.bin</c> and returns its SHA-256 hex.
    /// </summary>
    public static string WriteConflictLocal(Guid userId, string spaceDirName, byte[] content)
    {
        string dir = Path.Combine(ConflictsDir(userId), spaceDirName);
        Directory.CreateDirectory(dir);
        string sha;
        using (var sha256 = SHA256.Create())
        {
            // The full 32-byte digest is used here, giving 64 lowercase hex characters, unlike the
            // 16-byte binding names.
            sha = BitConverter.ToString(sha256.ComputeHash(content)).Replace("-", string.Empty).ToLowerInvariant();
        }
        string path = Path.Combine(dir, sha + ".bin");
        // Identical content hashes to the same file, so saving the same conflict twice stores it
        // once and returns the same hash.
        if (!File.Exists(path))
        {
            WriteAtomic(path, content);
        }
        return sha;
    }

    /// <summary>Reads a persisted conflict content by its SHA-256 hex.</summary>
    public static byte[]? ReadConflictLocal(Guid userId, string spaceDirName, string sha256Hex)
    {
        // Lower-casing lets an upper-case hash from a caller find the lower-case file written by
        // WriteConflictLocal.
        string path = Path.Combine(ConflictsDir(userId), spaceDirName, sha256Hex.ToLowerInvariant() + ".bin");
        try
        {
            return File.ReadAllBytes(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Reads the .bin beside an outbox record, looked up by the record's file name.</summary>
    public static byte[]? ReadBin(Guid userId, string spaceDirName, string fileName)
    {
        // GetFileName strips any directory part, so a full path or a bare name both resolve inside
        // this user's outbox.
        string path = Path.Combine(OutboxDir(userId), System.IO.Path.GetFileName(fileName));
        return ReadOutboxContent(userId, path);
    }

    // ---- file helpers ------------------------------------------------------

    private static string? ReadAllText(string path)
    {
        try
        {
            // Sharing Write and Delete lets a read proceed while another process is replacing or
            // removing the file. Any failure, including a missing file, yields null.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream, new UTF8Encoding(false));
            return reader.ReadToEnd();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static T? ReadJson<T>(string path) where T : class
    {
        string? json = ReadAllText(path);
        if (json is null)
        {
            return null;
        }
        try
        {
            // Malformed JSON yields null. A file that holds the literal null also deserialises to
            // null.
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void WriteAtomic<T>(string path, T value)
    {
        // Serialises with JsonOptions, so nulls are written explicitly. String values take the
        // text overload and byte arrays the binary overload instead.
        string json = JsonSerializer.Serialize(value, JsonOptions);
        WriteAtomic(path, json);
    }

    private static void WriteAtomic(string path, string text)
    {
        EnsureParentDirectory(path);
        // The temp file sits beside the target, so the Move below is a rename on the same volume.
        // The random 8-character suffix keeps concurrent writers from sharing a temp name.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            // Overwrite replaces the target in one rename, so readers see either the old file or
            // the new one, never a partial write.
            File.Move(temp, path, true);
        }
        finally
        {
            try
            {
                // After a successful move the temp name no longer exists and this delete does
                // nothing. After a failure it removes the leftover, and the original exception
                // still reaches the caller.
                File.Delete(temp);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Same temp-and-rename steps as the text overload, for blob and conflict payloads written byte
    /// for byte.
    /// </summary>
    private static void WriteAtomic(string path, byte[] content)
    {
        EnsureParentDirectory(path);
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            File.WriteAllBytes(temp, content);
            File.Move(temp, path, true);
        }
        finally
        {
            try
            {
                File.Delete(temp);
            }
            catch
            {
            }
        }
    }

    private static void EnsureParentDirectory(string path)
    {
        string? dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the current directory
        // is used.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }

    private static List<string> SafeListFiles(string dir, string pattern)
    {
        var files = new List<string>();
        try
        {
            if (Directory.Exists(dir))
            {
                files.AddRange(Directory.EnumerateFiles(dir, pattern));
            }
        }
        catch (Exception)
        {
        }
        // Ordinal sorting gives a culture-independent order. For hashed binding names that order
        // is by hash, not by product key.
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    // ---- device identity ---------------------------------------------------

    /// <summary>Reads the device identity string, or null if missing or unreadable.</summary>
    public static string? ReadDeviceId()
    {
        string? json = ReadAllText(DevicePath());
        if (json is null)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            // Only a string deviceId on an object root counts. Any other shape or malformed JSON
            // returns null, while an empty string is returned as is.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("deviceId", out JsonElement id)
                    && id.ValueKind == JsonValueKind.String)
                {
                    return id.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }

    /// <summary>
    /// One device identity shared across all products (device.json): the first host
    /// to need it creates it atomically.
    /// </summary>
    public static string GetOrCreateDeviceId()
    {
        string? existing = ReadDeviceId();
        // Only a 32-character id, the length produced below, is reused. Anything else is replaced
        // with a fresh one.
        if (!string.IsNullOrEmpty(existing) && existing!.Length == 32)
        {
            return existing;
        }
        // 16 random bytes become 32 lowercase hex characters, matching the length check above.
        byte[] raw = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(raw);
        }
        string hex = BitConverter.ToString(raw).Replace("-", string.Empty).ToLowerInvariant();
        // Overwrites any existing device.json, including one whose id failed the length check.
        WriteAtomic(DevicePath(), new DeviceWire { DeviceId = hex });
        string? publishedId = ReadDeviceId();
        // Returns what device.json holds after the write, falling back to the generated value if
        // the re-read yields nothing.
        return string.IsNullOrEmpty(publishedId) ? hex : publishedId!;
    }

    public sealed class DeviceWire
    {
        /// <summary>
        /// ReadDeviceId reads only deviceId, so this version field is written but not checked on
        /// read.
        /// </summary>
        [JsonPropertyName("formatVersion")]
        public int FormatVersion { get; set; } = FORMAT_VERSION;

        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; } = string.Empty;
    }

    /// <summary>Cached document state in a space index.</summary>
    public sealed class CachedDoc
    {
        /// <summary>
        /// Equal to the default of State, so a new entry, or one read without a "state" property,
        /// counts as converged.
        /// </summary>
        public const string StateConverged = ScopeNames.CacheDelivered;

        [JsonPropertyName("documentId")]
        public Guid DocumentId { get; set; }

        [JsonPropertyName("version")]
        public long Version { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("deleted")]
        public bool Deleted { get; set; }

        [JsonPropertyName("updatedAtUtc")]
        public DateTime? UpdatedAtUtc { get; set; }

        [JsonPropertyName("deviceName")]
        public string? DeviceName { get; set; }

        [JsonPropertyName("state")]
        public string State { get; set; } = ScopeNames.CacheDelivered;

        [JsonPropertyName("code")]
        public string? Code { get; set; }
    }

    public sealed class OrgWire
    {
        [JsonPropertyName("accountId")]
        public Guid AccountId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// A roster entry without an "access" property reads as a listed membership.
        /// </summary>
        [JsonPropertyName("access")]
        public string Access { get; set; } = ScopeNames.MembershipListed;
    }

    /// <summary>session.json wire form.</summary>
    public sealed class SessionWire
    {
        [JsonPropertyName("formatVersion")]
        public int FormatVersion { get; set; }

        [JsonPropertyName("userId")]
        public Guid UserId { get; set; }

        [JsonPropertyName("selectedAccountId")]
        public Guid? SelectedAccountId { get; set; }

        [JsonPropertyName("activeOrgAccountId")]
        public Guid? ActiveOrgAccountId { get; set; }

        /// <summary>
        /// A session.json without a "state" property reads as signed out rather than signed in.
        /// </summary>
        [JsonPropertyName("state")]
        public string State { get; set; } = ScopeNames.StateSignedOut;

        [JsonPropertyName("features")]
        public List<string> Features { get; set; } = new();

        [JsonPropertyName("panelHeartbeatUtc")]
        public DateTime? PanelHeartbeatUtc { get; set; }
    }

    /// <summary>bindings/*.json wire form.</summary>
    public sealed class BindingWire
    {
        [JsonPropertyName("productId")]
        public Guid ProductId { get; set; }

        [JsonPropertyName("studioId")]
        public Guid StudioId { get; set; }

        [JsonPropertyName("productKey")]
        public string? ProductKey { get; set; }
    }

    /// <summary>index.json wire form of a space directory.</summary>
    public sealed class IndexWire
    {
        [JsonPropertyName("formatVersion")]
        public int FormatVersion { get; set; }

        [JsonPropertyName("epoch")]
        public Guid Epoch { get; set; }

        [JsonPropertyName("spaceVersion")]
        public long SpaceVersion { get; set; }

        [JsonPropertyName("joinedAtUtc")]
        public DateTime? JoinedAtUtc { get; set; }

        /// <summary>
        /// Keys are chosen by the caller. A missing "documents" property reads as an empty
        /// dictionary, not null.
        /// </summary>
        [JsonPropertyName("documents")]
        public Dictionary<string, CachedDoc> Documents { get; set; } = new();
    }
}
