/*
 * Moves product bundle folders out of the legacy roots into the products root. RunAsync drops
 * legacy roots that are missing or equal to the target and stops early when AutoCAD is running. It
 * then loads the installed-products state once and indexes its records by normalized install path.
 * A `*.bundle` folder is accepted when a state record with a ProductId points at it, or when
 * ProductBundleEvidence finds an ownership marker in its files. MoveOne copies the folder,
 * compares the copy with the source and only then deletes the source. Afterwards, state install
 * paths are rewritten for folders now present at the target, and autoload records are removed only
 * for folders that actually left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Plugin;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Перенос ранее установленных продуктов из <see cref="AutodeskBundlePaths.ProductsLegacyRoots"/> в
/// <see cref="AutodeskBundlePaths.ProductsRoot"/>. Чужие и нечитаемые каталоги не трогаются; копии,
/// оставшиеся в обоих корнях, автоматически не удаляются.
/// </summary>
public static class ProductBundleMigration
{
    /// <summary>
    /// Prefix on every log line written here, so migration messages can be picked out of the shared
    /// log.
    /// </summary>
    private const string Tag = "ProductBundleMigration";

    /// <summary>
    /// <paramref name="autoCadRunning"/>, прежние корни и корень назначения выделены в параметры для
    /// теста: по умолчанию проверяется процесс <c>acad.exe</c> и берутся настоящие корни.
    /// </summary>
    public static async Task<Result> RunAsync(
        InstalledProductsStateService state,
        ILogger? logger = null,
        IReadOnlyList<string>? legacyRootsOverride = null,
        string? targetRootOverride = null,
        Func<bool>? autoCadRunning = null,
        CancellationToken ct = default)
    {
        if (state is null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        string targetRoot = targetRootOverride ?? AutodeskBundlePaths.ProductsRoot;
        var legacyRoots = new List<string>();
        // Overrides replace the real roots only when non-null. A legacy root that normalizes to
        // the target root is skipped, so a folder is never moved onto itself.
        foreach (string root in legacyRootsOverride ?? AutodeskBundlePaths.ProductsLegacyRoots)
        {
            if (!SamePath(root, targetRoot) && Directory.Exists(root))
            {
                legacyRoots.Add(root);
            }
        }

        // With no legacy root on disk the result has Performed false and carries the reason text;
        // state is not even loaded.
        if (legacyRoots.Count == 0)
        {
            return NotPerformed("прежних каталогов продуктов на диске нет — переносить не из чего", logger);
        }

        // Checked before the state is loaded, so a running editor leaves everything untouched. The
        // default check also answers true when the process list cannot be read.
        if ((autoCadRunning ?? IsAutoCadRunning)())
        {
            return NotPerformed(
                "AutoCAD запущен — его процесс держит загруженные сборки, и перенос сорвался бы на середине. " +
                "Перенос будет выполнен при следующем запуске панели с закрытым редактором", logger);
        }

        // One snapshot is used for the whole run; the later install-path updates are made against
        // records from it.
        InstalledProductsState before = await state.LoadAsync(ct).ConfigureAwait(false);

        // Строки состояния с ProductId индексируются по пути установки — по ним папка признаётся
        // своей без чтения файлов; все строки индексируются по пути для переписывания InstallPath.
        var byId = new Dictionary<string, InstalledProductRecord>(StringComparer.OrdinalIgnoreCase);
        // Keys are normalized full paths compared case-insensitively, so a record holding
        // "C:\R\A.bundle\" matches the enumerated "c:\r\a.bundle". When two records share a path,
        // the later one wins.
        var byPath = new Dictionary<string, InstalledProductRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (InstalledProductRecord record in before.Items)
        {
            string? full = FullPathOrNull(record.InstallPath);
            if (full is not null)
            {
                byPath[full] = record;
            }

            // Only records with a real ProductId are proof of ownership; records whose path cannot
            // be normalized drop out of both indexes.
            if (record.ProductId != Guid.Empty && full is not null)
            {
                byId[full] = record;
            }
        }

        var items = new List<Item>();
        // These counts cover folders left in place and are returned in Result.
        int foreign = 0, unreadable = 0;
        try
        {
            foreach (string root in legacyRoots)
            {
                // Only direct children whose name ends in ".bundle" are considered. If enumeration
                // throws, the finally block still writes paths for items already processed before
                // the exception propagates.
                foreach (string source in Directory.GetDirectories(root, "*.bundle"))
                {
                    // Checked between folders, so a folder already handed to MoveOne is always
                    // finished.
                    ct.ThrowIfCancellationRequested();

                    string folder = Path.GetFileName(source);
                    string? full = FullPathOrNull(source);
                    // A matching state record makes reading the folder's files unnecessary.
                    InstalledProductRecord? owner = full is not null && byId.TryGetValue(full, out InstalledProductRecord? i) ? i : null;
                    // Без строки состояния слаг берётся из имени папки.
                    if (owner is null)
                    {
                        // Имя папки происхождения не доказывает — нужен признак владельца в файлах.
                        BundleOrigin origin = ProductBundleEvidence.Classify(source);
                        // An unreadable folder is counted and warned about separately from foreign
                        // ones, because ownership is unknown rather than disproved.
                        if (origin == BundleOrigin.Unreadable)
                        {
                            unreadable++;
                            logger?.Warning(
                                $"[{Tag}] {folder}: свидетельство происхождения НЕ ПРОЧИТАЛОСЬ " +
                                "(PackageContents.xml или manifest.json) — " +
                                "папка не перенесена и чужой НЕ признана");
                            continue;
                        }

                        // Folders proven not ours are counted and skipped without a log line.
                        if (origin != BundleOrigin.Ours)
                        {
                            foreign++;
                            continue;
                        }
                    }

                    // The target keeps the source folder name: "X.bundle" under a legacy root
                    // becomes targetRoot\X.bundle.
                    string slug = owner?.Slug ?? folder;
                    string target = Path.Combine(targetRoot, folder);
                    // MoveOne turns copy errors into a Failed item instead of throwing, so one bad
                    // folder does not stop the others.
                    items.Add(MoveOne(source, target, slug, logger));
                }
            }
        }
        finally
        {
            // Переписать InstallPath ПЕРЕД вычисткой записей автозагрузки: сбой записи до вычистки не
            // губит ничего — перенос повторится при следующем старте.
            foreach (Item item in items.Where(
                i => i.Outcome is Outcome.Moved or Outcome.CopiedSourceKept or Outcome.AlreadyThere))
            {
                // AlreadyThere and CopiedSourceKept also repoint the record at the target copy.
                // Folders accepted only by file evidence have no record here and get no update.
                string? full = FullPathOrNull(item.Source);
                if (full is not null && byPath.TryGetValue(full, out InstalledProductRecord? record))
                {
                    // CancellationToken.None lets these writes complete even after cancellation
                    // stopped the loop.
                    await state.UpdateInstallPathAsync(record, item.Target, CancellationToken.None).ConfigureAwait(false);
                }
            }
        }

        // Записи автозагрузки снимаются ТОЛЬКО для тех папок, что РЕАЛЬНО уехали: при «уже лежит в
        // обоих местах» (AlreadyThere) запись ведёт в работающую копию.
        var movedItems = items.Where(i => i.Outcome == Outcome.Moved).ToList();
        int cleared = 0, clearFailed = 0;
        foreach (Item item in movedItems)
        {
            // Autoload cleanup is keyed by the old source path of each moved folder; every
            // returned entry is counted as removed or not removed.
            var removals = AutoCadAutoloadRecords.RemoveDeadUnder(item.Source, msg => logger?.Info($"[{Tag}] {msg}"));
            cleared += removals.Count(r => r.Removed);
            clearFailed += removals.Count(r => !r.Removed);
        }
        // The cleanup verdict is logged only when at least one folder actually moved.
        if (movedItems.Count > 0)
        {
            string verdict = clearFailed > 0
                ? $"снято {cleared}, НЕ УДАЛОСЬ СНЯТЬ {clearFailed} — они остались мёртвыми"
                : $"снято {cleared}, отказов нет";
            logger?.Info($"[{Tag}] записей автозагрузки, ведших в покинутые каталоги: {verdict}");
        }

        // Копии, оставшиеся в обоих корнях, перечисляются явно; удалять их — решение владельца.
        var duplicates = items.Where(i => i.Outcome == Outcome.AlreadyThere).ToList();
        // Duplicates are listed by folder name only; neither copy is touched.
        if (duplicates.Count > 0)
        {
            logger?.Info(
                $"[{Tag}] ОСТАЛОСЬ В ОБОИХ КОРНЯХ: {duplicates.Count} — " +
                string.Join(", ", duplicates.Select(d => Path.GetFileName(d.Source))) +
                ". Это полные копии продуктов; какая из них загружается, определяют записи автозагрузки, а не " +
                "расположение. Удаление копий — решение владельца, автоматически не выполняется.");
        }

        // CopiedSourceKept items are counted neither as moved nor as failures in this line, but
        // they remain in Items.
        logger?.Info(
            $"[{Tag}] перенесено {items.Count(i => i.Outcome == Outcome.Moved)}, " +
            $"отказов {items.Count(i => i.Outcome == Outcome.Failed)}, " +
            $"осталось в обоих корнях {duplicates.Count}, " +
            $"чужих оставлено нетронутыми {foreign}, " +
            $"нечитаемых оставлено нетронутыми {unreadable}");
        // Performed is true even when every item failed; callers must inspect Items and the
        // counters.
        return new Result
        {
            Performed = true,
            Items = items,
            ForeignLeftAlone = foreign,
            UnreadableLeftAlone = unreadable,
            DuplicatesLeft = duplicates.Count,
        };
    }

    /// <summary>
    /// An existing target folder short-circuits the move, leaving source and target as they are.
    /// </summary>
    private static Item MoveOne(string source, string target, string slug, ILogger? logger)
    {
        if (Directory.Exists(target))
        {
            // В каталоге назначения уже лежит папка с этим именем; удаление одной из двух копий —
            // решение владельца, не процедуры.
            return new Item
            {
                Slug = slug, Source = source, Target = target, Outcome = Outcome.AlreadyThere,
                Detail = "в целевом каталоге уже есть папка с этим именем — не трогаем",
            };
        }

        try
        {
            // Files that already exist under the target are overwritten.
            CopyTree(source, target);

            // Проверка ДО удаления источника — иначе и копия, и единственная версия пропали бы.
            (bool countEqual, bool sizeEqual) = SameContent(source, target);
            // For example, 12 source files against 11 copied gives (false, false): the copy is
            // removed and the source is kept. Only file counts and total bytes are compared, not
            // file contents.
            if (!countEqual || !sizeEqual)
            {
                TryDelete(target);
                return new Item
                {
                    Slug = slug, Source = source, Target = target, Outcome = Outcome.Failed,
                    Detail = "копия не совпала с источником по числу файлов или размеру; исходная установка не тронута",
                };
            }

            // A source that has already vanished also counts as deleted.
            if (TryDelete(source))
            {
                return new Item { Slug = slug, Source = source, Target = target, Outcome = Outcome.Moved };
            }

            logger?.Warning(
                $"[{Tag}] {slug}: скопировано в {target}, но исходную папку {source} удалить не удалось — " +
                "обе будут загружены AutoCAD.");
            return new Item
            {
                Slug = slug, Source = source, Target = target,
                Outcome = Outcome.CopiedSourceKept,
                Detail = "скопировано, но старую папку удалить не удалось; она осталась в каталоге, откуда " +
                    "AutoCAD загружает, и продукт будет загружен дважды — папку надо убрать",
            };
        }
        catch (Exception ex)
        {
            // The partial copy is removed on a best-effort basis; a failed removal is ignored, and
            // the warning carries the exception type and message.
            TryDelete(target);
            logger?.Warning($"[{Tag}] {slug}: {ex.GetType().Name}: {ex.Message}");
            return new Item
            {
                Slug = slug, Source = source, Target = target, Outcome = Outcome.Failed,
                Detail = $"{ex.GetType().Name}: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Logs the reason and returns a result with Performed false and no items.
    /// </summary>
    private static Result NotPerformed(string reason, ILogger? logger)
    {
        logger?.Info($"[{Tag}] не выполнялся: {reason}");
        return new Result { Performed = false, NotPerformedReason = reason };
    }

    /// <summary>
    /// Normalizes a path for dictionary keys: "C:\Roots\A.bundle\" becomes "C:\Roots\A.bundle".
    /// Null, empty or invalid paths give null, and so never match anything.
    /// </summary>
    private static string? FullPathOrNull(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Один и тот же каталог после нормализации полного пути, без учёта регистра.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        // If either path cannot be normalized the two are treated as different.
        string? left = FullPathOrNull(a), right = FullPathOrNull(b);
        return left is not null && right is not null
            && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Наблюдаемый факт, а не эвристика. При ошибке проверки трактуем как «запущен»: продолжать НЕЛЬЗЯ.
    /// </summary>
    private static bool IsAutoCadRunning()
    {
        try
        {
            // Matches processes named "acad" in the current session's view; any instance counts.
            return Process.GetProcessesByName("acad").Length > 0;
        }
        catch (Exception)
        {
            // Failure to inspect processes postpones the migration rather than risking a
            // half-finished move.
            return true;
        }
    }

    private static void CopyTree(string source, string target)
    {
        _ = Directory.CreateDirectory(target);
        // Directories are created before files, so each copy has its parent. Paths are mapped by
        // replacing the source path text with the target path.
        foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            _ = Directory.CreateDirectory(dir.Replace(source, target));
        }

        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, file.Replace(source, target), overwrite: true);
        }
    }

    private static (bool countEqual, bool sizeEqual) SameContent(string a, string b)
    {
        // Recursive file lists; empty directories do not affect either count.
        string[] filesA = Directory.GetFiles(a, "*", SearchOption.AllDirectories);
        string[] filesB = Directory.GetFiles(b, "*", SearchOption.AllDirectories);
        if (filesA.Length != filesB.Length)
        {
            return (false, false);
        }

        // Totals only: three files of 10, 20 and 30 bytes equal three files totalling 60 bytes.
        long sizeA = filesA.Sum(f => new FileInfo(f).Length), sizeB = filesB.Sum(f => new FileInfo(f).Length);
        return (true, sizeA == sizeB);
    }

    /// <summary>
    /// Reports true when the directory is gone afterwards or was never there; any exception gives
    /// false.
    /// </summary>
    private static bool TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// When Performed is false, only NotPerformedReason is filled and Items is empty.
    /// </summary>
    public sealed class Result
    {
        public bool Performed { get; init; }

        public string NotPerformedReason { get; init; } = string.Empty;

        public IReadOnlyList<Item> Items { get; init; } = System.Array.Empty<Item>();

        public int ForeignLeftAlone { get; init; }

        public int UnreadableLeftAlone { get; init; }

        /// <summary>
        /// Сколько каталогов осталось в ОБОИХ корнях.
        /// </summary>
        public int DuplicatesLeft { get; init; }
    }

    public sealed class Item
    {
        public Outcome Outcome { get; init; }

        public string Slug { get; init; } = string.Empty;

        public string Source { get; init; } = string.Empty;

        public string Target { get; init; } = string.Empty;

        /// <summary>
        /// Empty for Moved; otherwise a human-readable reason or exception text.
        /// </summary>
        public string Detail { get; init; } = string.Empty;
    }

    public enum Outcome
    {
        /// <summary>
        /// Copy verified and source deleted; only this outcome triggers autoload record cleanup.
        /// </summary>
        Moved,

        /// <summary>Целевой каталог уже есть — ничего не сделано, источник не тронут.</summary>
        AlreadyThere,

        SourceMissing,

        /// <summary>Скопировано, но исходный каталог удалить не удалось — он остался и будет загружен ДВАЖДЫ.</summary>
        CopiedSourceKept,

        /// <summary>
        /// Copy mismatched or threw; the source stays and the target copy is removed where
        /// possible.
        /// </summary>
        Failed,
    }
}
