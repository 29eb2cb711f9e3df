/*
 * Deletes old text log files in one directory by age and by a per-family size quota, and runs a
 * one-time purge that a marker file guards. The first RunOnce call in a process schedules, on the
 * thread pool, the historical purge followed by Cleanup with the default patterns and limits;
 * later calls do nothing. Cleanup groups the surviving files with FamilyOf, so each name family
 * gets its own quota. File system steps go through helpers that turn exceptions into neutral
 * results, and a failed delete only leaves the file in place.
 */
using System.Threading;

namespace IxveLor.Infrastructure.Logging;

/// <summary>
/// Ротация и очистка текстовых журналов по семействам имён.
/// </summary>
public static class LogRetention
{
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes, applied to each family separately, not to the whole
    /// directory.
    /// </summary>
    private const long DefaultMaxTotalBytes = 50 * 1024 * 1024;
    private const int DefaultMaxAgeDays = 14;

    private static readonly string[] DefaultPatterns =
    [
        "ipc-*.log",
        "ixvelor_*.log",
        "plugin-*.log",
    ];

    private static readonly DateTime HistoricalPurgeCutoffUtc = new(2026, 6, 4, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// 0 until the first RunOnce call. Interlocked.Exchange sets it to 1 and returns the old value,
    /// so only one caller ever sees 0.
    /// </summary>
    private static int _hasRunOnce;

    /// <summary>Шаблоны имён файлов, которые очищаются.</summary>
    public static IReadOnlyList<string> CleanedPatterns => DefaultPatterns;

    /// <summary>Фоновая чистка, не более одного раза за процесс.</summary>
    public static void RunOnce()
    {
        if (Interlocked.Exchange(ref _hasRunOnce, 1) != 0)
        {
            return;
        }

        // The task is discarded and its exceptions are swallowed, so callers are neither blocked
        // nor notified. The purge runs first, so Cleanup sees only the files it left.
        _ = Task.Run(() =>
        {
            try
            {
                var baseDir = IxveLor.Infrastructure.SharedSettings.SharedPaths.Base;
                var logDir = IpcDiagLog.LogDirectory;
                PurgeHistoricalLogsOnce(baseDir, logDir, DefaultPatterns, HistoricalPurgeCutoffUtc);
                Cleanup(logDir, DefaultPatterns, DefaultMaxAgeDays, DefaultMaxTotalBytes);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Удаляет файлы старше <paramref name="maxAgeDays"/> дней по времени последней записи, затем
    /// в каждом семействе, превышающем <paramref name="maxTotalBytes"/>, — самые старые файлы,
    /// пока объём семейства не уложится в квоту.
    /// </summary>
    public static void Cleanup(string dir, string[] patterns, int maxAgeDays, long maxTotalBytes)
    {
        if (patterns == null || patterns.Length == 0)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(dir))
        {
            return;
        }

        try
        {
            if (!Directory.Exists(dir))
            {
                return;
            }

            var now = DateTime.UtcNow;
            // Math.Abs makes a negative day count act like the positive one; with 14, files last
            // written more than 14 days ago are removed.
            var cutoffUtc = now.AddDays(-Math.Abs(maxAgeDays));
            var inventory = new List<FileInfo>();
            foreach (var pattern in patterns)
            {
                foreach (var path in SafeEnumerateFiles(dir, pattern))
                {
                    inventory.Add(new FileInfo(path));
                }
            }

            var activeAfterAge = new List<FileInfo>(inventory.Count);
            foreach (var fi in inventory)
            {
                // Files that were deleted or had already vanished are left out of the quota pass.
                // Files that could not be deleted stay in and still count toward their family's
                // size.
                if (!TryDeleteIfOlderThan(fi, cutoffUtc))
                {
                    activeAfterAge.Add(fi);
                }
            }

            // A zero or negative quota turns off the size pass, but the age deletions above have
            // already happened.
            if (maxTotalBytes <= 0)
            {
                return;
            }

            // Family names are compared without regard to case, so "IPC-1.log" and "ipc-2.log"
            // share one quota.
            var groups = activeAfterAge.GroupBy(f => FamilyOf(f.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                long total = 0;
                foreach (var fi in group)
                {
                    total += SafeLength(fi);
                }

                if (total <= maxTotalBytes)
                {
                    continue;
                }

                // Unreadable timestamps sort as DateTime.MaxValue, so those files are deleted
                // last.
                var oldestFirst = group
                    .OrderBy(f => SafeLastWriteTimeUtc(f))
                    .ToList();

                foreach (var fi in oldestFirst)
                {
                    if (total <= maxTotalBytes)
                    {
                        break;
                    }

                    var length = SafeLength(fi);
                    // The size is read before the delete and subtracted only if the delete
                    // succeeds. For example, 60 MiB in three 20 MiB files against a 50 MiB quota
                    // loses the oldest file and stops at 40 MiB.
                    if (TryDeleteFile(fi))
                    {
                        total -= length;
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Семейство файла: для имён <c>ixvelor_*</c> — часть до следующего подчёркивания,
    /// для остальных — часть до первого дефиса, иначе имя без расширения.
    /// </summary>
    public static string FamilyOf(string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        if (fileName.StartsWith("ixvelor_", StringComparison.OrdinalIgnoreCase))
        {
            var rest = fileName["ixvelor_".Length..];
            // "ixvelor_20240101.log" and similar date-first names fall into the shared "ixvelor"
            // family.
            if (rest.Length == 0 || char.IsDigit(rest[0]))
            {
                return "ixvelor";
            }

            var cut = rest.IndexOf('_');
            // No further underscore gives the shared family, e.g. "ixvelor_main.log" →
            // "ixvelor".
            if (cut <= 0)
            {
                return "ixvelor";
            }

            // "ixvelor_host_a.log" gives "ixvelor_host".
            return "ixvelor_" + rest[..cut];
        }

        var dash = fileName.IndexOf('-');
        // dash > 0 skips a leading dash, so "-x.log" falls through to "-x", while "ipc-42.log"
        // gives "ipc".
        if (dash > 0)
        {
            return fileName[..dash];
        }

        return Path.GetFileNameWithoutExtension(fileName);
    }

    /// <summary>Оставляет по шаблону <paramref name="pattern"/> только <paramref name="maxFiles"/> последних по имени файлов.</summary>
    public static void PruneToMaxFileCount(string dir, string pattern, int maxFiles)
    {
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(pattern) || maxFiles <= 0)
        {
            return;
        }

        try
        {
            if (!Directory.Exists(dir))
            {
                return;
            }

            var files = Directory.GetFiles(dir, pattern);
            if (files.Length <= maxFiles)
            {
                return;
            }

            // Сортировка по имени, не по дате.
            Array.Sort(files, StringComparer.Ordinal);
            // Ordinal order deletes the lowest names first: with 7 matches and maxFiles 5, the
            // first 2 names go. A failed delete is skipped, so more than maxFiles may remain.
            var removeCount = files.Length - maxFiles;
            for (var i = 0; i < removeCount; i++)
            {
                try
                {
                    File.Delete(files[i]);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>Однократно (по файлу-маркеру) удаляет журналы, записанные до <paramref name="cutoffUtc"/>.</summary>
    public static void PurgeHistoricalLogsOnce(string baseDir, string logsDir, string[] patterns, DateTime cutoffUtc)
    {
        if (string.IsNullOrWhiteSpace(baseDir) || patterns == null || patterns.Length == 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(baseDir);
            var marker = Path.Combine(baseDir, PurgeMarkerFileName);
            if (File.Exists(marker))
            {
                return;
            }

            // A missing logs directory skips the deletions but still reaches the marker write, so
            // the purge is not tried again later.
            if (!string.IsNullOrWhiteSpace(logsDir) && Directory.Exists(logsDir))
            {
                foreach (var pattern in patterns)
                {
                    foreach (var path in SafeEnumerateFiles(logsDir, pattern))
                    {
                        TryDeleteIfOlderThan(new FileInfo(path), cutoffUtc);
                    }
                }
            }

            // Written only after the deletion loop. If this write throws, there is no marker and
            // the purge runs again on the next call.
            File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
        }
        catch
        {
        }
    }

    private const string PurgeMarkerFileName = ".log-purge-v1";

    private static bool TryDeleteIfOlderThan(FileInfo file, DateTime cutoffUtc)
    {
        try
        {
            if (!file.Exists)
            {
                // A vanished file counts as deleted, so Cleanup leaves it out of the quota pass.
                return true;
            }

            // A file written exactly at the cutoff is kept.
            if (file.LastWriteTimeUtc >= cutoffUtc)
            {
                return false;
            }

            file.Delete();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryDeleteFile(FileInfo file)
    {
        try
        {
            if (!file.Exists)
            {
                // Returning false here stops Cleanup from subtracting a size for a file it did not
                // delete.
                return false;
            }

            file.Delete();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static long SafeLength(FileInfo file)
    {
        try
        {
            // Missing or unreadable files count as 0 bytes toward a family total.
            return file.Exists ? file.Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static DateTime SafeLastWriteTimeUtc(FileInfo file)
    {
        try
        {
            return file.LastWriteTimeUtc;
        }
        catch
        {
            return DateTime.MaxValue;
        }
    }

    private static IEnumerable<string> SafeEnumerateFiles(string dir, string pattern)
    {
        try
        {
            // An exception thrown by this call becomes an empty sequence.
            return Directory.EnumerateFiles(dir, pattern);
        }
        catch
        {
            return [];
        }
    }
}
