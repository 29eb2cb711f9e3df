using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// Disk-wide, cross-instance shared cache for product icons in the
/// <c>.dsg</c> container format - one file per URL under the shared local
/// root's icons folder. Writes are temp+rename. Files are the source of truth.
/// </summary>
public sealed class IconDiskCache
{
    /// <summary>
    /// Keyed off the shared local root so every instance on the machine sees one cache, capped at
    /// 128 MiB (128 &lt;&lt; 20 = 134,217,728 bytes).
    /// </summary>
    private static readonly IconDiskCache s_default =
        new IconDiskCache(Path.Combine(SharedPaths.LocalRoot, "icons"), 128L << 20);
    /// <summary>
    /// Serialises writers within this instance only; other processes share the directory without
    /// this lock, which is why writes go through temp+rename.
    /// </summary>
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions s_json =
        new JsonSerializerOptions(JsonSerializerDefaults.Web);
    public static IconDiskCache Default => s_default;
    public string Directory { get; }
    public long MaxBytes { get; }
    public TimeSpan RevalidateAfter { get; init; } = TimeSpan.FromHours(12);
    public TimeSpan AccessRewriteFloor { get; init; } = TimeSpan.FromMinutes(10);
    public IconDiskCache(string directory, long maxBytes)
    {
        Directory = directory;
        MaxBytes = maxBytes;
    }
    /// <summary>SHA-256 of the URL path (query excluded), lower-case hex - reproducible
    /// across instances, processes, and restarts.</summary>
    public static string KeyFor(Uri uri)
    {
        // GetLeftPart(Path) drops query and fragment, so two URLs differing only in query string
        // share one key and one file.
        string path = uri.GetLeftPart(UriPartial.Path);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path))).ToLowerInvariant();
    }
    /// <summary>A corrupt/unreadable file reports a miss (and deletes it) rather than throwing.</summary>
    public bool TryRead(string key, out byte[] bytes, out IconCacheMeta? meta,
                        DateTime? accessedAt = null)
    {
        bytes = Array.Empty<byte>();
        meta = null;
        try
        {
            string path = PathFor(key);
            if (!File.Exists(path)) return false;
            if (!TryParse(File.ReadAllBytes(path), out meta, out bytes) || meta == null)
            {
                TryDelete(path);
                return false;
            }
            // Callers may pass accessedAt to stamp a chosen time; otherwise the current UTC time
            // is used.
            DateTime now = accessedAt ?? DateTime.UtcNow;
            // Stamp last-access explicitly rather than trusting the volume's
            // last-access time -- NTFS last-access updates often defer, which would
            // make LRU eviction evict the wrong files. Throttled: only rewrite the
            // stamp when it has aged past AccessRewriteFloor, otherwise a frequently
            // read icon would rewrite its own file on every cache hit.
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
            // With the 10-minute floor, an icon read at 12:00 and again at 12:05 is not rewritten;
            // a read at 12:10 or later rewrites its stamp.
            if (now - meta.LastAccessUtc >= AccessRewriteFloor)
                SetLastAccess(key, now);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            return false;
        }
    }
    /// <summary>Store a freshly downloaded icon. Best-effort - I/O failure is swallowed.</summary>
    public void Write(string key, string url, byte[] bytes, string? etag, DateTime utcNow)
    {
        lock (_gate)
        {
            try
            {
                // Created on every write so a deleted or never-created folder does not turn every
                // store into a swallowed failure.
                System.IO.Directory.CreateDirectory(Directory);
                var meta = new IconCacheMeta(url, etag, utcNow, utcNow);
                WriteAtomic(PathFor(key), BuildFile(meta, bytes));
                // Eviction runs after the new file lands, so its size is counted and its fresh
                // stamp keeps it at the end of the LRU order.
                EvictTo(MaxBytes);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Best-effort - a cache write failure never fails the caller.
            }
        }
    }
    /// <summary>A 304 revalidation succeeded - refresh the freshness stamp without the bytes changing.</summary>
    public void MarkRevalidated(string key, DateTime utcNow)
    {
        lock (_gate)
        {
            try
            {
                string path = PathFor(key);
                if (!File.Exists(path)) return;
                if (!TryParse(File.ReadAllBytes(path), out IconCacheMeta? meta, out byte[] bytes) || meta == null)
                {
                    TryDelete(path);
                    return;
                }
                // FetchedAtUtc is what RevalidateAfter is measured against; LastAccessUtc is
                // bumped too because a revalidation implies the icon is in use.
                WriteAtomic(path, BuildFile(meta with { FetchedAtUtc = utcNow, LastAccessUtc = utcNow }, bytes));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                // Best-effort - a stamp refresh failure never fails the caller.
            }
        }
    }
    /// <summary>Remove an entry.</summary>
    public void Delete(string key)
    {
        lock (_gate) TryDelete(PathFor(key));
    }
    /// <summary>
    /// Keys are used verbatim as file names; KeyFor yields 64 hex characters, so its keys are
    /// always valid file names.
    /// </summary>
    private string PathFor(string key) => Path.Combine(Directory, key + ".dsg");
    private static byte[] BuildFile(IconCacheMeta meta, byte[] bytes)
    {
        byte[] metaJson = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(meta, s_json));
        // Layout: 4-byte little-endian JSON length, 4-byte little-endian payload length, JSON
        // metadata, then payload. A 100-byte JSON and 2,000-byte icon give 2,108 bytes.
        var buffer = new byte[8 + metaJson.Length + bytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, metaJson.Length);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), bytes.Length);
        metaJson.CopyTo(buffer, 8);
        bytes.CopyTo(buffer, 8 + metaJson.Length);
        return buffer;
    }
    private static bool TryParse(byte[] buffer, out IconCacheMeta? meta, out byte[] bytes)
    {
        meta = null;
        bytes = Array.Empty<byte>();
        if (buffer.Length < 8) return false;
        int metaLen = BinaryPrimitives.ReadInt32LittleEndian(buffer);
        int bytesLen = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(4));
        // Lengths come from disk and may be garbage; each is bounded before slicing, and the total
        // must match exactly so truncated or padded files are rejected.
        if (metaLen < 0 || bytesLen < 0
            || metaLen > buffer.Length - 8
            || bytesLen > buffer.Length - 8 - metaLen
            || buffer.Length != 8 + metaLen + bytesLen)
            return false;
        try
        {
            meta = JsonSerializer.Deserialize<IconCacheMeta>(Encoding.UTF8.GetString(buffer, 8, metaLen), s_json);
        }
        catch (JsonException)
        {
            return false;
        }
        if (meta == null) return false;
        // Copies the payload out so the caller does not hold the whole file buffer.
        bytes = buffer[(8 + metaLen)..];
        return true;
    }
    /// <summary>Stamp last-access explicitly, independent of volume behaviour
    /// - see <see cref="TryRead"/>.</summary>
    private void SetLastAccess(string key, DateTime utcNow)
    {
        lock (_gate)
        {
            try
            {
                string path = PathFor(key);
                if (!File.Exists(path)) return;
                if (!TryParse(File.ReadAllBytes(path), out IconCacheMeta? meta, out byte[] bytes) || meta == null)
                {
                    TryDelete(path);
                    return;
                }
                WriteAtomic(path, BuildFile(meta with { LastAccessUtc = utcNow }, bytes));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                // Best-effort - a stamp refresh failure never fails the caller.
            }
        }
    }
    private static void WriteAtomic(string path, byte[] data)
    {
        // One fixed temp name per key; EvictTo sweeps leftovers from a crash between write and
        // move.
        string temp = path + ".tmp";
        try
        {
            File.WriteAllBytes(temp, data);
            // The overwrite move replaces the target in one step, so a reader sees either the old
            // or the new file, never a partial one.
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // Removes the partial temp file, then rethrows so the caller's best-effort handler
            // decides what is swallowed.
            if (File.Exists(temp)) File.Delete(temp);
            throw;
        }
    }
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
            // Best-effort removal - an in-use or locked file is skipped, retried next pass.
        }
    }
    /// <summary>
    /// LRU eviction down to <paramref name="maxBytes"/> by the last-access stamp
    /// stored in each file. Also removes stale <c>.tmp</c> left by a crashed write.
    /// </summary>
    private void EvictTo(long maxBytes)
    {
        // Any .tmp present is deleted, including one another process may be writing; its
        // subsequent move then fails and that write is lost.
        foreach (string tmp in System.IO.Directory.GetFiles(Directory, "*.tmp"))
            TryDelete(tmp);
        // Eviction orders by the last-access *stamp inside the file* (TryRead /
        // SetLastAccess write it explicitly), not the filesystem's own last-access
        // timestamp.
        var files = System.IO.Directory.GetFiles(Directory, "*.dsg")
            .Select(p => new { Path = p, Size = new FileInfo(p).Length, Key = Path.GetFileNameWithoutExtension(p), Accessed = ReadLastAccess(p) })
            .OrderBy(f => f.Accessed)
            .ToList();
        // Deletes oldest-stamped first until the total is within the cap; a file that could not be
        // deleted is still subtracted, so the directory may stay slightly over until a later pass.
        long total = files.Sum(f => f.Size);
        foreach (var file in files)
        {
            if (total <= maxBytes) return;
            TryDelete(file.Path);
            total -= file.Size;
        }
    }
    /// <summary>Reads just the last-access stamp out of a cache file's header
    /// without loading the icon payload. Anything unreadable falls back to the
    /// file's last-write time.</summary>
    private DateTime ReadLastAccess(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length >= 8)
            {
                byte[] header = new byte[8];
                if (ReadExactly(stream, header))
                {
                    int metaLen = BinaryPrimitives.ReadInt32LittleEndian(header);
                    int bytesLen = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    // Requires non-empty metadata and an exact length match; otherwise the
                    // last-write time is used, which reflects the last write rather than last
                    // read.
                    if (metaLen > 0 && metaLen + bytesLen == stream.Length - 8)
                    {
                        var metaJson = new byte[metaLen];
                        if (ReadExactly(stream, metaJson))
                        {
                            var meta = JsonSerializer.Deserialize<IconCacheMeta>(Encoding.UTF8.GetString(metaJson), s_json);
                            if (meta != null) return meta.LastAccessUtc;
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            // Fall through to the filesystem last-write time for this file only.
        }
        return File.GetLastWriteTimeUtc(path);
    }
    private static bool ReadExactly(FileStream stream, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = stream.Read(buffer, offset, buffer.Length - offset);
            // Zero means end of stream; a short file reports failure instead of leaving part of
            // the buffer unfilled.
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
