/*
 * Keeps a per-user JSON map from AutoCAD series code to the UTC time when elevation was refused,
 * and reports the refusals that are younger than Lifetime. Read and Remember both load the whole
 * file under the same lock, so within one process a reader never sees a half-applied Remember.
 * Remember rewrites the file through a temporary file and replaces it in a single move. A missing
 * or unreadable file counts as no refusals, and write failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SharedSettings;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>
    /// Версии AutoCAD, для которых пользователь отклонил повышение прав при записи настройки
    /// сканирования. Отказ помнится <see cref="Lifetime"/>, после чего о версии снова можно спросить
    /// (файл <c>acad-scan-elevation-refusals.json</c> в <see cref="SharedPaths.LocalRoot"/>).
    /// </summary>
    public static class AcadScanElevationRefusals
    {
        public const string FileName = "acad-scan-elevation-refusals.json";

        /// <summary>Сколько помнится отказ.</summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromDays(4);

        /// <summary>
        /// A static lock serializes threads of this process only. Another process writing the same
        /// file is not held back by it.
        /// </summary>
        private static readonly object Lock = new();

        private static string FilePath() => Path.Combine(SharedPaths.LocalRoot, FileName);

        /// <summary>Версии с действующим отказом.</summary>
        public static IReadOnlyCollection<string> Read()
        {
            lock (Lock)
            {
                var now = DateTime.UtcNow;
                // Example with the four-day lifetime: a refusal stored three days ago is returned,
                // and one stored five days ago is not.
                return Load().Where(p => now - p.Value < Lifetime).Select(p => p.Key).ToList();
            }
        }

        /// <summary>Запомнить отказ по версиям (срок отсчитывается заново).</summary>
        public static void Remember(IReadOnlyList<string> series)
        {
            if (series is null) throw new ArgumentNullException(nameof(series));
            lock (Lock)
            {
                var now = DateTime.UtcNow;
                // Expired entries are dropped on every write, so the file does not keep growing
                // with stale series.
                var entries = Load().Where(p => now - p.Value < Lifetime)
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                foreach (var s in series.Where(s => !string.IsNullOrWhiteSpace(s)))
                    entries[s.Trim()] = now;
                try
                {
                    var path = FilePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var temp = path + SharedPaths.TempFileSuffix;
                    File.WriteAllText(temp, JsonSerializer.Serialize(entries));
                    // Writing the temp file first and then moving it over the target with
                    // overwrite keeps readers from ever loading a partly written file.
                    File.Move(temp, path, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // On failure the refusal is not persisted, so the next Read will not report it
                    // and the version can be asked about again.
                    IpcDiagLog.Write(ex, "AcadScanElevationRefusals: refusal not saved");
                }
            }
        }

        private static Dictionary<string, DateTime> Load()
        {
            try
            {
                var path = FilePath();
                if (!File.Exists(path))
                    return new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                var read = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(path));
                // The deserialized map is copied into one with a case-insensitive comparer, so
                // series lookups and overwrites ignore case like the rest of the scan code.
                return read is null
                    ? new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, DateTime>(read, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                IpcDiagLog.Write(ex, "AcadScanElevationRefusals: file unreadable, no refusals");
                return new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
