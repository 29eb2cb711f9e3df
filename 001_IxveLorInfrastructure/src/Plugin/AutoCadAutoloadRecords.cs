/*
 * Removes AutoCAD autoload records from the current user's registry, where each record is an app
 * subkey under HKCU\SOFTWARE\Autodesk\AutoCAD\<product>\<locale>\Applications and its LOADER value
 * names the file to load. Every removal method walks that three-level tree through SubKeyNames,
 * reads LOADER through LoaderOf, deletes the chosen app subkeys and returns one Removal per
 * attempt, writing each decision to the caller's log. A record is chosen in one of three ways: by
 * app names read from bundle manifests (ReadDeclaredAppNames, with AnyBundleDeclares suited to
 * RemoveForApps' stillDeclared callback), by a dead LOADER under a moved directory, or by a LOADER
 * path that has a folder equal to one of our bundle folder names. Each method that opens HKCU
 * itself first refuses to run under a service account, and two of them also refuse while
 * SharedPaths.IsIsolated is set. ProbeUninstallCleanup only parses uninstaller arguments and
 * touches no registry.
 */
using System.Security.Principal;
using System.Xml.Linq;
using IxveLor.Infrastructure.SharedSettings;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>Уборка записей автозагрузки прикладных бандлов из <c>HKCU</c>.</summary>
public static class AutoCadAutoloadRecords
{
    /// <summary>
    /// Relative to HKCU; the product and locale levels sit below this key, and Applications sits
    /// below each locale.
    /// </summary>
    private const string AutoCadRoot = @"SOFTWARE\Autodesk\AutoCAD";
    private const string ApplicationsSubKey = "Applications";
    /// <summary>
    /// Registry value inside each app subkey that holds the path of the file to load.
    /// </summary>
    private const string LoaderValueName = "LOADER";

    /// <summary>
    /// Имена <c>AppName</c> из элементов <c>ComponentEntry</c> манифеста бандла — его <c>PackageContents.xml</c>.
    /// </summary>
    public static IReadOnlyList<string> ReadDeclaredAppNames(string? bundleDir)
        => ReadDeclaredAppNames(bundleDir, out _);

    /// <summary>
    /// То же, но с причиной, по которой имён нет. Пустой список возвращается и тогда,
    /// когда объявлений нет, и тогда, когда манифест не прочитался, — различать эти
    /// случаи надо по <paramref name="outcome"/>, а не по голому списку.
    /// </summary>
    public static IReadOnlyList<string> ReadDeclaredAppNames(
        string? bundleDir, out AppNamesOutcome outcome)
    {
        // A null or empty directory is reported as NoBundleDir before any file system call is
        // made.
        if (string.IsNullOrEmpty(bundleDir))
        {
            outcome = AppNamesOutcome.NoBundleDir;
            return Array.Empty<string>();
        }

        var manifest = Path.Combine(bundleDir, "PackageContents.xml");
        if (!File.Exists(manifest))
        {
            outcome = AppNamesOutcome.NoManifest;
            return Array.Empty<string>();
        }

        try
        {
            // Attributes that are missing or whitespace are skipped. Duplicates are removed
            // ignoring case, so "Foo" and "FOO" in two ComponentEntry elements yield one name, the
            // first one seen.
            var names = XDocument.Load(manifest)
                .Descendants("ComponentEntry")
                .Select(e => (string?)e.Attribute("AppName"))
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            outcome = AppNamesOutcome.Read;
            return names;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // Only IO, access and XML parse failures land here; any other exception escapes to the
            // caller.
            outcome = AppNamesOutcome.Unreadable;
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Строка об исходе <see cref="ReadDeclaredAppNames(string?, out AppNamesOutcome)"/>
    /// — для журнала, чтобы «список пуст» не звучал как «объявлений нет».
    /// </summary>
    public static string DescribeOutcome(AppNamesOutcome outcome) => outcome switch
    {
        AppNamesOutcome.Read => "манифест прочитан",
        AppNamesOutcome.NoBundleDir => "папка бандла не найдена — читать было нечего",
        AppNamesOutcome.NoManifest => "в папке бандла нет PackageContents.xml",
        AppNamesOutcome.Unreadable =>
            "PackageContents.xml НЕ ПРОЧИТАЛСЯ (доступ, повреждение, сеть) — имена не сняты " +
            "НЕ потому, что их нет",
        _ => "причина не установлена",
    };

    /// <summary>
    /// Объявлено ли имя <paramref name="appName"/> хоть одним бандлом
    /// (<c>*.bundle</c>) в одном из каталогов <paramref name="searchRoots"/>.
    /// </summary>
    /// <remarks>
    /// Если каталог существует, но перечислить его бандлы не удалось, метод
    /// возвращает <c>true</c>: снимать запись по непрочитанному каталогу нельзя.
    /// </remarks>
    public static bool AnyBundleDeclares(
        IEnumerable<string> searchRoots, string? appName, Action<string>? log = null)
    {
        // A blank name returns false at once, so it is never treated as declared.
        ArgumentNullException.ThrowIfNull(searchRoots);
        if (string.IsNullOrWhiteSpace(appName)) return false;

        foreach (var root in searchRoots)
        {
            // Missing or blank roots are skipped quietly and count as declaring nothing.
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;

            IEnumerable<string> bundleDirs;
            try
            {
                bundleDirs = Directory.EnumerateDirectories(root, "*.bundle");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Каталог есть, но прочесть его нельзя. Считаем имя занятым
                // (снимать нельзя) и пишем в журнал, что это осторожность,
                // а не найденное объявление.
                if (log is not null)
                    log($"AutoCadAutoloadRecords: каталог '{root}' НЕ ПРОЧИТАН ({ex.GetType().Name}) — " +
                        $"считаем имя '{appName}' занятым и запись НЕ снимаем. Это ОСТОРОЖНОСТЬ, " +
                        "а не найденное объявление: разбирая «запись осталась», начинать надо отсюда");
                // One unreadable root ends the search with true even if later roots would have
                // answered.
                return true;
            }

            foreach (var dir in bundleDirs)
            {
                // Goes through the out-less overload, so a bundle whose manifest is missing or
                // unreadable simply contributes no names here.
                if (ReadDeclaredAppNames(dir).Any(
                        n => string.Equals(n, appName, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Снимает записи автозагрузки пользовательского AutoCAD с именами
    /// <paramref name="appNames"/>.
    /// </summary>
    /// <param name="appNames">Имена приложений — из манифеста.</param>
    /// <param name="stillDeclared">
    /// Объявляет ли то же имя хоть один бандл на диске. Если объявляет и запись
    /// ведёт в существующий файл — запись оставляется.
    /// </param>
    /// <param name="log">Журнал.</param>
    /// <returns>
    /// Что снято или снять не удалось. Пустой список возвращается и тогда, когда
    /// уборка не выполнялась (служебная учётная запись, нет имён, нет AutoCAD).
    /// </returns>
    public static IReadOnlyList<Removal> RemoveForApps(
        IEnumerable<string> appNames,
        Func<string, bool> stillDeclared,
        Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(appNames);
        ArgumentNullException.ThrowIfNull(stillDeclared);
        ArgumentNullException.ThrowIfNull(log);

        var removed = new List<Removal>();

        // Checked before the names are even looked at: under a service account HKCU is that
        // account's own hive, so nothing is searched.
        if (IsServiceAccount())
        {
            log("AutoCadAutoloadRecords: процесс работает от служебной учётной записи — HKCU " +
                "принадлежит не пользователю, УБОРКА НЕ ВЫПОЛНЕНА");
            return removed;
        }

        // Blank names are dropped and duplicates ignoring case merged, so each name is searched
        // and stillDeclared called only once.
        var names = appNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count == 0)
        {
            // Почему список пуст, здесь не видно: причину называет вызывающий.
            log("AutoCadAutoloadRecords: имён не передано — снимать нечего. " +
                "ПОЧЕМУ список пуст, отсюда не видно: причину называет вызывающий строкой выше");
            return removed;
        }

        // Opened read-only; only the Applications keys further down are opened writable, which is
        // what DeleteSubKeyTree needs.
        using var autoCadRoot = Registry.CurrentUser.OpenSubKey(AutoCadRoot);
        if (autoCadRoot is null)
        {
            log("AutoCadAutoloadRecords: AutoCAD в реестре пользователя не найден — уборка не нужна");
            return removed;
        }

        foreach (var appName in names)
        {
            // Один раз на имя, а не на каждую запись.
            var declaredElsewhere = stillDeclared(appName);

            // The whole product/locale tree is walked again for each name, so a name with records
            // in several AutoCAD versions or locales gets one decision per record.
            foreach (var productKey in SubKeyNames(autoCadRoot))
            {
                using var product = autoCadRoot.OpenSubKey(productKey);
                if (product is null) continue;

                foreach (var localeKey in SubKeyNames(product))
                {
                    var appsPath = localeKey + "\\" + ApplicationsSubKey;
                    // Locales without an Applications subkey, or ones that cannot be opened for
                    // writing, return null and are skipped.
                    using var applications = product.OpenSubKey(appsPath, writable: true);
                    if (applications is null) continue;

                    // Matches the subkey name ignoring case, while the deletion below uses appName
                    // as passed in; Windows registry key names are case-insensitive, so both refer
                    // to the same key.
                    var hasOurValue = SubKeyNames(applications)
                        .Any(n => string.Equals(n, appName, StringComparison.OrdinalIgnoreCase));
                    if (!hasOurValue) continue;

                    // Built for the log and the Removal only; it is not used to open anything.
                    var valuePath = $@"HKCU\{AutoCadRoot}\{productKey}\{appsPath}\{appName}";
                    var loader = LoaderOf(applications, appName);
                    var loads = LoaderPointsAtExistingFile(loader);

                    // Записей одного имени бывает несколько (по версиям и локалям AutoCAD),
                    // и у каждой свой LOADER: оставляем только ту, что объявлена живым
                    // бандлом и ведёт в существующий файл.
                    if (declaredElsewhere && loads)
                    {
                        log($"AutoCadAutoloadRecords: '{appName}' объявлен ещё одним бандлом на диске, " +
                            $"и {valuePath} ведёт в существующий файл — запись ОСТАВЛЕНА, " +
                            "по ней грузится оставшийся продукт");
                        continue;
                    }

                    var detail = declaredElsewhere
                        ? "имя объявлено другим бандлом, но ЭТА запись ведёт в несуществующий файл " +
                          (string.IsNullOrWhiteSpace(loader) ? "(LOADER пуст)" : "(" + loader + ")")
                        : "бандла на диске больше нет, имя никем не объявлено";

                    try
                    {
                        // throwOnMissingSubKey false means a key removed meanwhile counts as
                        // removed instead of throwing.
                        applications.DeleteSubKeyTree(appName, throwOnMissingSubKey: false);
                        log($"AutoCadAutoloadRecords: снята запись автозагрузки {valuePath} — {detail}");
                        removed.Add(new Removal { KeyPath = valuePath, AppName = appName, Removed = true, Detail = detail });
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                    {
                        // Мёртвая запись остаётся мёртвой — это лучше, чем падение установки.
                        log($"AutoCadAutoloadRecords: запись {valuePath} снять не удалось " +
                            $"({ex.GetType().Name}) — останется мёртвой");
                        // A failed delete is still reported, with Removed false and the exception
                        // text as Detail, so the caller can tell it from a record that was never
                        // there.
                        removed.Add(new Removal { KeyPath = valuePath, AppName = appName, Removed = false, Detail = ex.GetType().Name + ": " + ex.Message });
                    }
                }
            }
        }

        // The empty-result line is logged only when no record was even attempted; a failed delete
        // keeps the list non-empty.
        if (removed.Count == 0)
        {
            log("AutoCadAutoloadRecords: записей для снятия не нашлось");
        }

        return removed;
    }

    /// <summary>
    /// Снимает мёртвые записи автозагрузки, чей <c>LOADER</c> лежит под каталогом
    /// <paramref name="movedFromDir"/> и указывает на несуществующий файл.
    /// </summary>
    public static IReadOnlyList<Removal> RemoveDeadUnder(string? movedFromDir, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(log);

        var removed = new List<Removal>();
        // Checked before the service account, so a blank directory logs only this line.
        if (string.IsNullOrWhiteSpace(movedFromDir))
        {
            log("AutoCadAutoloadRecords: каталог не назван — снимать нечего");
            return removed;
        }

        if (IsServiceAccount())
        {
            log("AutoCadAutoloadRecords: процесс работает от служебной учётной записи — HKCU " +
                "принадлежит не пользователю, УБОРКА НЕ ВЫПОЛНЕНА");
            return removed;
        }

        string root;
        try
        {
            // Normalised to exactly one trailing separator so the prefix test below matches whole
            // folders. E.g. "C:\Old\" becomes "C:\Old", then "C:\Old\"; a loader "C:\Older\x.arx"
            // then fails StartsWith and is not touched.
            root = Path.GetFullPath(movedFromDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            log($"AutoCadAutoloadRecords: путь '{movedFromDir}' не разобрался ({ex.GetType().Name}) — уборка не выполнена");
            return removed;
        }

        using var autoCadRoot = Registry.CurrentUser.OpenSubKey(AutoCadRoot);
        if (autoCadRoot is null)
        {
            log("AutoCadAutoloadRecords: AutoCAD в реестре пользователя не найден — уборка не нужна");
            return removed;
        }

        foreach (var productKey in SubKeyNames(autoCadRoot))
        {
            using var product = autoCadRoot.OpenSubKey(productKey);
            if (product is null) continue;

            foreach (var localeKey in SubKeyNames(product))
            {
                var appsPath = localeKey + "\\" + ApplicationsSubKey;
                using var applications = product.OpenSubKey(appsPath, writable: true);
                if (applications is null) continue;

                // Unlike RemoveForApps, every app subkey is considered whatever its name; only its
                // LOADER decides.
                foreach (var appName in SubKeyNames(applications))
                {
                    var loader = LoaderOf(applications, appName);
                    // Records without a readable string LOADER are left alone, since there is no
                    // path to compare.
                    if (string.IsNullOrWhiteSpace(loader)) continue;

                    string fullLoader;
                    // A relative LOADER is resolved against the process's current directory by
                    // Path.GetFullPath, so it only matches root if it resolves there.
                    try { fullLoader = Path.GetFullPath(loader); }
                    catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
                    // Ignoring case suits Windows paths; a record pointing inside the moved
                    // directory is removed only when the file is really gone, as the next line
                    // checks.
                    if (!fullLoader.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    if (File.Exists(fullLoader)) continue;

                    var keyPath = $@"HKCU\{AutoCadRoot}\{productKey}\{appsPath}\{appName}";
                    try
                    {
                        applications.DeleteSubKeyTree(appName, throwOnMissingSubKey: false);
                        log($"AutoCadAutoloadRecords: снята мёртвая запись {keyPath} — вела в {loader}, файла там нет");
                        removed.Add(new Removal { KeyPath = keyPath, AppName = appName, Removed = true, Detail = "путь вёл в перемещённый каталог, файла по нему нет" });
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                    {
                        log($"AutoCadAutoloadRecords: мёртвую запись {keyPath} снять не удалось " +
                            $"({ex.GetType().Name}) — останется мёртвой");
                        removed.Add(new Removal { KeyPath = keyPath, AppName = appName, Removed = false, Detail = ex.GetType().Name + ": " + ex.Message });
                    }
                }
            }
        }

        if (removed.Count == 0)
        {
            log($"AutoCadAutoloadRecords: мёртвых записей, ведущих в '{movedFromDir}', не нашлось");
        }

        return removed;
    }

    /// <summary>
    /// Ведёт ли запись <c>LOADER</c> в один из наших бандлов: одна из папок её
    /// пути совпадает с именем нашего бандла.
    /// </summary>
    /// <param name="loaderPath">Путь из записи.</param>
    /// <param name="ourBundleFolderNames">Имена папок наших бандлов.</param>
    public static bool IsRecordOfOurBundle(string? loaderPath, IEnumerable<string> ourBundleFolderNames)
    {
        // Only the names argument is checked for null; a null or blank path just means the record
        // is not ours.
        ArgumentNullException.ThrowIfNull(ourBundleFolderNames);

        if (string.IsNullOrWhiteSpace(loaderPath)) return false;

        string full;
        // Any path that GetFullPath rejects is treated as not ours instead of failing the whole
        // sweep.
        try { full = Path.GetFullPath(loaderPath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // Splits on both separators and drops empty parts, so a match must equal a whole folder.
        // E.g. "C:\Plugins\Foo.bundle\Contents\a.dll" matches "Foo.bundle" but not "Foo" and not
        // "Foo.bundle.bak".
        var segments = full.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var ours in ourBundleFolderNames)
        {
            if (string.IsNullOrWhiteSpace(ours)) continue;
            if (segments.Any(s => string.Equals(s, ours, StringComparison.OrdinalIgnoreCase))) return true;
        }
        return false;
    }

    /// <summary>
    /// Снимает ВСЕ записи автозагрузки пользователя, ведущие в любой наш <c>.bundle</c>.
    /// </summary>
    public static IReadOnlyList<Removal> RemoveRecordsOfOurBundles(
        IEnumerable<string> ourBundleFolderNames, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(ourBundleFolderNames);
        ArgumentNullException.ThrowIfNull(log);

        // Both guards run before the registry is opened; either one returns an empty array, so the
        // caller sees no Removal and only the log tells why.
        if (IsServiceAccount())
        {
            log("AutoCadAutoloadRecords: процесс работает от служебной учётной записи — HKCU " +
                "принадлежит не пользователю, УБОРКА НЕ ВЫПОЛНЕНА");
            return Array.Empty<Removal>();
        }

        // При изолированном каталоге данных реестр пользователя остаётся общим
        // с основной установкой, поэтому HKCU не трогаем.
        if (SharedPaths.IsIsolated)
        {
            log("AutoCadAutoloadRecords: ИЗОЛЯЦИЯ (IXVELOR_DATA_DIR): HKCU не трогаем — " +
                "снятие записей наших бандлов НЕ ВЫПОЛНЕНО");
            return Array.Empty<Removal>();
        }

        using var autoCadRoot = Registry.CurrentUser.OpenSubKey(AutoCadRoot);
        if (autoCadRoot is null)
        {
            log("AutoCadAutoloadRecords: AutoCAD в реестре пользователя не найден — снимать нечего");
            return Array.Empty<Removal>();
        }

        // The label is written out here rather than built from AutoCadRoot; it only prefixes the
        // key paths shown in the log and in each Removal.
        return RemoveRecordsOfOurBundlesUnder(autoCadRoot, @"HKCU\SOFTWARE\Autodesk\AutoCAD", ourBundleFolderNames, log);
    }

    /// <summary>
    /// Что командная строка деинсталляции сообщает об апгрейде.
    /// </summary>
    public enum UninstallCleanupProbe
    {
        /// <summary>Аргумента <c>--upgrade-in-progress</c> со значением нет.</summary>
        Unknown,

        /// <summary>Аргумент есть, а значение пустое — обычная деинсталляция.</summary>
        CleanUninstall,

        /// <summary>Аргумент есть и значение задано — идёт апгрейд.</summary>
        Upgrade,
    }

    /// <summary>
    /// Разбирает аргументы деинсталлятора: ищет <c>--upgrade-in-progress</c> и
    /// смотрит на следующее за ним значение.
    /// </summary>
    public static UninstallCleanupProbe ProbeUninstallCleanup(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Stops one short of the end, because the flag needs a following value; a lone trailing
        // "--upgrade-in-progress" therefore yields Unknown.
        for (int i = 0; i < args.Count - 1; i++)
        {
            if (!string.Equals(args[i], "--upgrade-in-progress", StringComparison.OrdinalIgnoreCase))
                continue;

            // The first occurrence decides. E.g. ["--upgrade-in-progress", ""] gives
            // CleanUninstall, ["--upgrade-in-progress", "x"] gives Upgrade, and an argument list
            // without the flag gives Unknown.
            return string.IsNullOrWhiteSpace(args[i + 1])
                ? UninstallCleanupProbe.CleanUninstall
                : UninstallCleanupProbe.Upgrade;
        }
        return UninstallCleanupProbe.Unknown;
    }

    /// <summary>
    /// Снимает записи автозагрузки под <paramref name="autoCadRoot"/>, ведущие в наши <c>.bundle</c>.
    /// </summary>
    /// <param name="autoCadRoot">Открытый ключ <c>HKCU\SOFTWARE\Autodesk\AutoCAD</c>.</param>
    /// <param name="rootLabel">Подпись корня для журнала.</param>
    /// <param name="ourBundleFolderNames">Имена папок наших бандлов. Пусто — ничего не снимаем.</param>
    /// <param name="log">Журнал: снятие должно быть внятно человеку, а не молчать.</param>
    public static IReadOnlyList<Removal> RemoveRecordsOfOurBundlesUnder(
        RegistryKey autoCadRoot, string rootLabel,
        IEnumerable<string> ourBundleFolderNames, Action<string> log)
    {
        // Takes an already opened key and does no service-account or isolation check of its own;
        // the public HKCU wrapper above does both before calling it.
        ArgumentNullException.ThrowIfNull(autoCadRoot);
        ArgumentNullException.ThrowIfNull(ourBundleFolderNames);
        ArgumentNullException.ThrowIfNull(log);

        var removed = new List<Removal>();
        var names = ourBundleFolderNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty name list would otherwise match nothing anyway, but returning early logs
        // plainly that nothing foreign was touched.
        if (names.Count == 0)
        {
            log("AutoCadAutoloadRecords: наших бандлов не названо — снимать нечего, чужое не трогается");
            return removed;
        }

        foreach (var productKey in SubKeyNames(autoCadRoot))
        {
            using var product = autoCadRoot.OpenSubKey(productKey);
            if (product is null) continue;

            foreach (var localeKey in SubKeyNames(product))
            {
                var appsPath = localeKey + "\\" + ApplicationsSubKey;
                using var applications = product.OpenSubKey(appsPath, writable: true);
                if (applications is null) continue;

                foreach (var appName in SubKeyNames(applications))
                {
                    var loader = LoaderOf(applications, appName);
                    // Matching is by folder name only: a record whose LOADER passes through one of
                    // our bundle folders is removed whether or not its file still exists.
                    if (!IsRecordOfOurBundle(loader, names)) continue;

                    // rootLabel is used as given, so the key path reads as whatever root the
                    // caller named.
                    var keyPath = $@"{rootLabel}\{productKey}\{appsPath}\{appName}";
                    try
                    {
                        applications.DeleteSubKeyTree(appName, throwOnMissingSubKey: false);
                        log($"AutoCadAutoloadRecords: снята запись нашего бандла {keyPath} ({loader})");
                        removed.Add(new Removal { KeyPath = keyPath, AppName = appName, Removed = true, Detail = "запись ведёт в наш бандл" });
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                    {
                        log($"AutoCadAutoloadRecords: запись {keyPath} снять не удалось ({ex.GetType().Name})");
                        removed.Add(new Removal { KeyPath = keyPath, AppName = appName, Removed = false, Detail = ex.GetType().Name + ": " + ex.Message });
                    }
                }
            }
        }

        if (removed.Count == 0)
        {
            log("AutoCadAutoloadRecords: записей наших бандлов не нашлось");
        }

        return removed;
    }

    /// <summary>
    /// Снимает записи автозагрузки, ведущие в наши <c>.bundle</c>, но указывающие
    /// на несуществующий файл. Записи, по которым файл есть, остаются.
    /// </summary>
    /// <param name="ourBundleFolderNames">Имена папок наших бандлов.</param>
    /// <param name="log">Журнал.</param>
    public static IReadOnlyList<Removal> RemoveDeadRecordsOfOurBundles(
        IEnumerable<string> ourBundleFolderNames, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(ourBundleFolderNames);
        ArgumentNullException.ThrowIfNull(log);

        var removed = new List<Removal>();
        var names = ourBundleFolderNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Unlike the other HKCU sweeps, the name list is checked before the service account, so
        // blank input logs only this line.
        if (names.Count == 0)
        {
            log("AutoCadAutoloadRecords: имена наших бандлов не названы — уборка НЕ ВЫПОЛНЕНА");
            return removed;
        }

        if (IsServiceAccount())
        {
            log("AutoCadAutoloadRecords: процесс работает от служебной учётной записи — HKCU " +
                "принадлежит не пользователю, УБОРКА НЕ ВЫПОЛНЕНА");
            return removed;
        }

        if (SharedPaths.IsIsolated)
        {
            log("AutoCadAutoloadRecords: ИЗОЛЯЦИЯ (IXVELOR_DATA_DIR): HKCU не трогаем — " +
                "уборка мёртвых записей НЕ ВЫПОЛНЕНА");
            return removed;
        }

        using var autoCadRoot = Registry.CurrentUser.OpenSubKey(AutoCadRoot);
        if (autoCadRoot is null)
        {
            log("AutoCadAutoloadRecords: AutoCAD в реестре пользователя не найден — уборка не нужна");
            return removed;
        }

        // Counts every app subkey visited, ours or not, so the summary shows how much was looked
        // at even when nothing was removed.
        var inspected = 0;
        foreach (var productKey in SubKeyNames(autoCadRoot))
        {
            using var product = autoCadRoot.OpenSubKey(productKey);
            if (product is null) continue;

            foreach (var localeKey in SubKeyNames(product))
            {
                var appsPath = localeKey + "\\" + ApplicationsSubKey;
                using var applications = product.OpenSubKey(appsPath, writable: true);
                if (applications is null) continue;

                foreach (var appName in SubKeyNames(applications))
                {
                    inspected++;
                    var loader = LoaderOf(applications, appName);
                    // Both conditions are needed: the record must lead into one of our bundle
                    // folders and its file must be missing or unresolvable; live records of ours
                    // and every foreign record stay.
                    if (!IsRecordOfOurBundle(loader, names) || LoaderPointsAtExistingFile(loader)) continue;

                    var keyPath = $@"HKCU\{AutoCadRoot}\{productKey}\{appsPath}\{appName}";
                    var detail = "запись нашего платформенного бандла ведёт в несуществующий файл " +
                        (string.IsNullOrWhiteSpace(loader) ? "(LOADER пуст)" : "(" + loader + ")");
                    try
                    {
                        applications.DeleteSubKeyTree(appName, throwOnMissingSubKey: false);
                        log($"AutoCadAutoloadRecords: снята мёртвая запись {keyPath} — {detail}");
                        removed.Add(new Removal { KeyPath = keyPath, AppName = appName, Removed = true, Detail = detail });
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                    {
                        log($"AutoCadAutoloadRecords: мёртвую запись {keyPath} снять не удалось " +
                            $"({ex.GetType().Name}) — останется мёртвой");
                        removed.Add(new Removal { KeyPath = keyPath, AppName = appName, Removed = false, Detail = ex.GetType().Name + ": " + ex.Message });
                    }
                }
            }
        }

        // Logged every time, even with zero removals, unlike the other sweeps that log only when
        // nothing was found.
        log($"AutoCadAutoloadRecords: осмотрено записей {inspected}, снято {removed.Count(r => r.Removed)}, " +
            $"не удалось снять {removed.Count(r => !r.Removed)}");
        return removed;
    }

    /// <summary>Значение <c>LOADER</c> записи; <c>null</c>, если его нет или ключ не читается.</summary>
    private static string? LoaderOf(RegistryKey applications, string appName)
    {
        try
        {
            // Values that are not strings, such as a DWORD, yield null through the as-cast, the
            // same as a missing value or a missing subkey.
            using var app = applications.OpenSubKey(appName);
            return app?.GetValue(LoaderValueName) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>Ведёт ли <c>LOADER</c> в существующий файл.</summary>
    private static bool LoaderPointsAtExistingFile(string? loader)
    {
        // A blank loader counts as not existing, which makes it a dead record for the callers
        // above.
        if (string.IsNullOrWhiteSpace(loader)) return false;

        try
        {
            // Any failure while resolving or probing the path counts as a missing file, so callers
            // treat such a record as dead.
            return File.Exists(Path.GetFullPath(loader));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException
                                       or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>Имена подключей; пусто, если ключ не читается.</summary>
    private static IReadOnlyList<string> SubKeyNames(RegistryKey key)
    {
        try
        {
            // Swallowing read failures lets one unreadable product or locale key be skipped while
            // the sweep goes on through its siblings.
            return key.GetSubKeyNames();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Работает ли процесс от SYSTEM, LocalService или NetworkService.</summary>
    private static bool IsServiceAccount()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // A process whose identity has no user SID is also treated as a service account, so it
        // never touches HKCU.
        return identity.IsSystem
            || identity.User is null
            || identity.User.IsWellKnown(WellKnownSidType.LocalServiceSid)
            || identity.User.IsWellKnown(WellKnownSidType.NetworkServiceSid);
    }

    /// <summary>Итог по одной записи автозагрузки.</summary>
    public sealed class Removal
    {
        /// <summary>
        /// False when the delete threw; Detail then holds the exception type and message instead of
        /// the reason for removal.
        /// </summary>
        public bool Removed { get; init; }

        /// <summary>
        /// Full path with the hive prefix, as written to the log.
        /// </summary>
        public string KeyPath { get; init; } = string.Empty;

        public string AppName { get; init; } = string.Empty;

        public string Detail { get; init; } = string.Empty;
    }
}
