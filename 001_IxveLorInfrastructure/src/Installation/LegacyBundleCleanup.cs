using System.IO;
using System.Xml.Linq;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Снять прежние копии платформенного бандла на той же машине.
/// </summary>
/// <remarks>
/// <para>
/// Берётся копия, установленная сейчас. Каждый каталог рядом с ней, где лежит платформенный
/// бандл (он опознаётся по <c>PackageContents.xml</c>) и который не совпадает с ней, идёт в удаление.
/// Что не подтверждено (<c>AppName</c> не из манифеста) или не найдено, не трогается.
/// </para>
/// <para>
/// Удалить копию удаётся не всегда: если файлы заняты, копия остаётся до следующей проверки,
/// а запись журнала называет причину прямо.
/// </para>
/// <para>
/// Поиск ведётся по фиксированным каталогам, а не по всему диску: платформенный бандл лежит либо
/// в общей папке машины, либо в папке текущей учётки.
/// </para>
/// </remarks>
public static class LegacyBundleCleanup
{
    /// <summary>Имя приложения, которое провозглашает платформенный бандл.</summary>
    public const string PlatformAppName = "IxveLor Platform";

    /// <summary>Каталоги, где ищутся прежние копии: машина и учётка.</summary>
    public static IReadOnlyList<string> DefaultSearchRoots =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "ApplicationPlugins"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins")
    ];

    /// <summary>Снимает копии действующего бандла и возвращает пути удалённых.</summary>
    /// <param name="currentBundlePath">Каталог действующего бандла, полный путь до него. Не может быть <c>null</c>.</param>
    /// <param name="searchRoots">Каталоги для поиска; <c>null</c> — <see cref="DefaultSearchRoots"/>.</param>
    /// <param name="appName">Имя приложения из манифеста, по которому опознаётся платформенный бандл.</param>
    /// <param name="logger">Журнал; <c>null</c> — без записи.</param>
    public static IReadOnlyList<string> Reconcile(
        string currentBundlePath,
        IEnumerable<string>? searchRoots = null,
        string appName = PlatformAppName,
        ILogger? logger = null)
    {
        // The path must exist as a directory; otherwise nothing is deleted and an empty list comes
        // back.
        ArgumentNullException.ThrowIfNull(currentBundlePath);

        var removed = new List<string>();

        if (!Directory.Exists(currentBundlePath))
        {
            // Без действующей копии нечего сравнивать, и снимать копии всё равно что удалить рабочую.
            logger?.Warning($"LGC-742: уборка пропущена — текущая установка не найдена по пути {currentBundlePath}. Снимать копии, не зная действующей, значит удалить рабочую.");
            return removed;
        }

        // A caller passing an empty sequence gets no search at all; only null falls back to the
        // machine and account plugin folders.
        IEnumerable<string> roots = searchRoots ?? DefaultSearchRoots;

        // Duplicates are collected in full before any deletion, so removing one folder never
        // disturbs the directory enumeration.
        foreach (var duplicate in FindDuplicates(currentBundlePath, roots, appName))
        {
            try
            {
                // Recursive delete can leave a partial folder behind if a file is locked midway;
                // that folder stays a duplicate for the next run only if its manifest is still
                // readable.
                Directory.Delete(duplicate, recursive: true);
                // Added only after the delete returns, so the result lists exactly the folders
                // that are gone.
                removed.Add(duplicate);
                logger?.Info($"LGC-404: снята прежняя копия платформенного бандла — {duplicate}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Сломавшаяся копия не смеет ронять уборку остальных, и тем более запуск платформы.
                logger?.Warning($"LGC-404: прежнюю копию снять не удалось — {duplicate} ({ex.GetType().Name}). Пока она на диске, версия загружаемого плагина не определена.");
            }
        }

        return removed;
    }

    /// <summary>Каталоги в <paramref name="searchRoots"/>, где лежит чужой платформенный бандл.</summary>
    /// <remarks>
    /// Только верхний уровень каждого корня: бандл всегда ровно одна папка, всё глубже — плагины,
    /// и их трогать нельзя. Тот же путь под другим написанием роли не играет — проверка идёт
    /// по полному нормализованному пути.
    /// </remarks>
    public static IReadOnlyList<string> FindDuplicates(
        string currentBundlePath,
        IEnumerable<string> searchRoots,
        string appName = PlatformAppName)
    {
        // Comparison is on full, trimmed, lower-cased paths, so "C:\X\A.bundle\" and
        // "c:\x\a.bundle" count as the current copy and are never deleted.
        var current = Normalize(currentBundlePath);
        var duplicates = new List<string>();

        foreach (var root in searchRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            // Only folders ending in ".bundle" at the top level are candidates; anything nested is
            // never examined.
            foreach (var dir in Directory.GetDirectories(root, "*.bundle", SearchOption.TopDirectoryOnly))
            {
                // Skipping the current copy here is what keeps the working install from being
                // deleted even though its own manifest declares the same app.
                if (Normalize(dir) == current)
                {
                    continue;
                }

                if (DeclaresApp(dir, appName))
                {
                    duplicates.Add(dir);
                }
            }
        }

        return duplicates;
    }

    /// <summary>Признак платформенного бандла: в его <c>PackageContents.xml</c> заявлено это имя.</summary>
    /// <remarks>
    /// Чужие плагины в <c>ApplicationPlugins</c> не содержат элемента <c>ComponentEntry</c> с этим именем,
    /// и им отказ. Не читается файл — не опознано, тогда не наше.
    /// </remarks>
    private static bool DeclaresApp(string bundleDir, string appName)
    {
        var manifest = Path.Combine(bundleDir, "PackageContents.xml");

        if (!File.Exists(manifest))
        {
            return false;
        }

        try
        {
            // Element names are matched without namespace, while the AppName attribute value is
            // compared ignoring case.
            return XDocument.Load(manifest)
                .Descendants("ComponentEntry")
                .Any(e => string.Equals(e.Attribute("AppName")?.Value, appName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // An unreadable or malformed manifest counts as not ours, so the folder is kept.
            return false;
        }
    }

    /// <summary>
    /// Trailing dots are trimmed because Windows ignores them, so "A.bundle." and "A.bundle" name
    /// the same folder.
    /// </summary>
    internal static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)).TrimEnd('.').ToLowerInvariant();
}
