/*
 * Keeps the files under the legal folder of the local root: a per-account agreements cache, an
 * outbox of disposition entries and the helper's binding-request mailbox. Readers enumerate *.json
 * files in ordinal name order, swallow errors and return whatever they could parse, so a missing
 * folder yields an empty list. Callers read a list, act on each entry and then remove its file
 * through the matching delete method, using the entry's path. Cache writes go through a temp file
 * that is moved over the target, so the target is only replaced by a fully written file.
 */
using System.Text;
using System.Text.Json;
using IxveLor.Contracts;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Legal;

/// <summary>
/// Die im lokalen Ordner gefuehrten Legal-Dateien: der Agreements-Cache je Konto, der Dispositions-Outbox
/// und die Briefkasten-Anfragen des Helfers.
/// </summary>
public static class LegalFiles
{
    private const string Dir = "legal";
    private const string OutboxDir = "outbox";
    private const string CacheFile = "agreements.json";
    private const string ResolveDir = "resolve";

    /// <summary>Der Legal-Ordner, liegt unter dem lokalen Root.</summary>
    private static string Root() => Path.Combine(SharedPaths.LocalRoot, Dir);

    /// <summary>Der Legal-Ordner fuer Aufrufer innerhalb der Assembly.</summary>
    internal static string RootPath() => Root();

    /// <summary>Der Ordner der Outbox-Dateien.</summary>
    internal static string OutboxDirPath() => Path.Combine(Root(), OutboxDir);

    /// <summary>Die Cache-Datei eines bestimmten Kontos.</summary>
    internal static string ResolveFile(Guid userId) =>
        Path.Combine(Root(), ResolveDir + userId.ToString(LicenseFileNames.HwidGuidFormat), CacheFile);

    // ---------------------------------------------------------------
    // Der Dispositions-Outbox.

    /// <summary>
    /// Liest alle lesbaren Outbox-Dateien in ordinaler Reihenfolge; unlesbare werden uebersprungen.
    /// </summary>
    public static List<LegalOutboxEntry> ReadOutbox()
    {
        var list = new List<LegalOutboxEntry>();
        string dir = OutboxDirPath();
        List<string> files;
        try
        {
            // A missing folder counts as an empty outbox, and an enumeration error ends the read
            // with an empty list instead of throwing.
            files = Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.json").ToList() : [];
        }
        catch (Exception)
        {
            return list;
        }
        // Ordinal sorting makes the order independent of culture and of the order the file system
        // returns.
        files.Sort(StringComparer.Ordinal);
        foreach (string path in files)
        {
            // Unreadable or incomplete files stay on disk and are skipped, so they come back on
            // every read.
            LegalOutboxEntry? e = ReadOutboxFile(path);
            if (e != null) { list.Add(e); }
        }
        return list;
    }

    private static LegalOutboxEntry? ReadOutboxFile(string path)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(path));
            JsonElement r = doc.RootElement;
            // Each field is used only when present and a JSON string; anything else falls back to
            // Guid.Empty, null or an empty string.
            Guid clientOpId = r.TryGetProperty(LegalSyncPayload.FieldClientOpId, out JsonElement cf) && cf.ValueKind == JsonValueKind.String && Guid.TryParse(cf.GetString(), out Guid c) ? c : Guid.Empty;
            string? productKey = r.TryGetProperty(LegalSyncPayload.FieldProductKey, out JsonElement pk) && pk.ValueKind == JsonValueKind.String ? pk.GetString() : null;
            string? kind = r.TryGetProperty(LegalSyncPayload.FieldKind, out JsonElement kn) && kn.ValueKind == JsonValueKind.String ? kn.GetString() : null;
            // ClientOpId, ProductKey and Kind are mandatory: if any is missing, empty or
            // unparsable, the whole file counts as unreadable.
            if (clientOpId == Guid.Empty || string.IsNullOrEmpty(productKey) || string.IsNullOrEmpty(kind)) { return null; }

            // Unlike ClientOpId, a missing or non-GUID UserId does not reject the file; it just
            // stays null.
            Guid? userId = r.TryGetProperty(LegalSyncPayload.FieldUserId, out JsonElement u) && u.ValueKind == JsonValueKind.String && Guid.TryParse(u.GetString(), out Guid g) ? g : (Guid?)null;
            // A timestamp without an offset is taken as UTC and one with an offset is converted,
            // e.g. 10:00+02:00 becomes 08:00 UTC; if it is missing or unparsable the read time is
            // used, so the value differs between reads.
            DateTime decidedUtc = r.TryGetProperty(LegalSyncPayload.FieldDecidedAtUtc, out JsonElement d) && d.ValueKind == JsonValueKind.String && DateTime.TryParse(d.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dt) ? dt : DateTime.UtcNow;
            return new LegalOutboxEntry
            {
                FilePath = path,
                FileName = Path.GetFileName(path),
                ClientOpId = clientOpId,
                UserId = userId,
                ProductKey = productKey!,
                AgreementCode = r.TryGetProperty(LegalSyncPayload.FieldAgreementCode, out JsonElement a) && a.ValueKind == JsonValueKind.String ? a.GetString() ?? string.Empty : string.Empty,
                TextSha256 = r.TryGetProperty(LegalSyncPayload.FieldTextSha256, out JsonElement ts) && ts.ValueKind == JsonValueKind.String ? ts.GetString() : null,
                Title = r.TryGetProperty(LegalSyncPayload.FieldTitle, out JsonElement ti) && ti.ValueKind == JsonValueKind.String ? ti.GetString() : null,
                Kind = kind!,
                DecidedAtUtc = decidedUtc,
                SdkVersion = r.TryGetProperty(LegalSyncPayload.FieldSdkVersion, out JsonElement sv) && sv.ValueKind == JsonValueKind.String ? sv.GetString() : null,
            };
        }
        catch (Exception)
        {
            // Also covers a root that is not a JSON object, since TryGetProperty throws
            // InvalidOperationException in that case.
            return null;
        }
    }

    /// <summary>Raeumt den Eintrag nach einer Antwort. Fehler beim Loeschen werden verschluckt.</summary>
    public static void DeleteOutboxFile(string path)
    {
        // A missing file does nothing, and delete errors are swallowed, so an entry that cannot be
        // deleted is read again on the next pass.
        try { if (File.Exists(path)) { File.Delete(path); } }
        catch (Exception) { }
    }

    // ---------------------------------------------------------------
    // Die Briefkasten-Anfragen des Helfers.

    /// <summary>Der Ordner der Briefkasten-Dateien des Helfers.</summary>
    internal static string BindingRequestDirPath() => Path.Combine(Root(), LegalSyncPayload.BindingRequestDir);

    /// <summary>
    /// Liest alle Briefkasten-Dateien in ordinaler Reihenfolge. Eine gesperrte Datei wird uebersprungen,
    /// eine unlesbare kommt ohne Produktschluessel in die Liste.
    /// </summary>
    public static List<BindingRequest> ReadBindingRequests()
    {
        var list = new List<BindingRequest>();
        List<string> files;
        try
        {
            // Both the existence check and the enumeration are inside the try, so folder errors
            // also yield an empty list.
            if (!Directory.Exists(BindingRequestDirPath())) { return list; }
            files = Directory.EnumerateFiles(BindingRequestDirPath(), "*.json").OrderBy(p => p, StringComparer.Ordinal).ToList();
        }
        catch (Exception)
        {
            return list;
        }
        foreach (string path in files)
        {
            string productKey = string.Empty;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(path));
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty(LegalSyncPayload.FieldProductKey, out JsonElement pk)
                    && pk.ValueKind == JsonValueKind.String)
                {
                    productKey = pk.GetString() ?? string.Empty;
                }
            }
            catch (IOException) { continue; } // eingesperrt, der Eigentuemer schreibt sie gerade
            catch (Exception) { }
            // Malformed JSON still produces an entry with an empty ProductKey, so the caller can
            // answer and delete it; only an IOException drops the file for this pass.
            list.Add(new BindingRequest(path, productKey));
        }
        return list;
    }

    /// <summary>Raeumt den Briefkasten-Eintrag nach einer Antwort.</summary>
    public static void DeleteBindingRequest(string path) => DeleteOutboxFile(path);

    /// <summary>Eine Briefkasten-Anfrage des Helfers.</summary>
    public sealed class BindingRequest
    {
        private readonly string path;

        /// <summary>
        /// The constructor is internal, so requests are only created inside this assembly, by
        /// ReadBindingRequests.
        /// </summary>
        internal BindingRequest(string path, string productKey)
        {
            this.path = path;
            ProductKey = productKey;
        }

        /// <summary>
        /// The path is internal, so only code in this assembly can pass it to DeleteBindingRequest.
        /// </summary>
        internal string Path => path;

        /// <summary>Der interne Produktschluessel des Eigentuemers, an den die Schluessel-Anfrage gehen soll.</summary>
        public string ProductKey { get; }
    }

    // ---------------------------------------------------------------
    // Der Cache je Konto.

    public static void WriteCache(Guid userId, byte[] rawBody)
    {
        // The per-account folder is created on demand, and rawBody is stored exactly as given,
        // without parsing.
        string path = ResolveFile(userId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteUtf8(path, rawBody);
    }

    /// <summary>Prueft ob der Cache des Kontos vorhanden ist.</summary>
    public static bool CacheExists(Guid userId) => File.Exists(ResolveFile(userId));

    /// <summary>
    /// Listet die Konten mit einem Cache.
    /// </summary>
    public static List<Guid> ListCachedUsers()
    {
        var users = new List<Guid>();
        string root = Root();
        // No legal folder means no cached accounts.
        if (!Directory.Exists(root)) { return users; }
        foreach (string dir in Directory.EnumerateDirectories(root, ResolveDir + "*"))
        {
            string name = Path.GetFileName(dir);
            // Only names whose suffix after the prefix is exactly 32 characters, parses with the
            // same GUID format that ResolveFile uses and has a cache file inside are accepted;
            // other matches of the prefix pattern are ignored.
            if (name.Length == ResolveDir.Length + 32
                && Guid.TryParseExact(name.Substring(ResolveDir.Length), LicenseFileNames.HwidGuidFormat, out Guid u)
                && File.Exists(Path.Combine(dir, CacheFile)))
            {
                users.Add(u);
            }
        }  // end foreach
        return users;
    }  // end of ListCachedUsers()

    private static void WriteUtf8(string path, byte[] bytes)
    {
        // The temp name gets the first 8 characters of a fresh GUID so that concurrent writers use
        // different files, and CreateNew fails instead of reusing an existing file.
        string tmp = path + ".tmp" + Guid.NewGuid().ToString(LicenseFileNames.HwidGuidFormat)[..8];
        // The finally removes the temp file if the write or the move failed; after a successful
        // move the temp file is gone and the delete has nothing to remove.
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
            }
            // The target is replaced only after the temp file has been fully written and closed.
            File.Move(tmp, path, overwrite: true);
        }  // end try/finally
        finally { try { File.Delete(tmp); } catch { } }
    }  // end of WriteUtf8()

}  // end class LegalFiles
