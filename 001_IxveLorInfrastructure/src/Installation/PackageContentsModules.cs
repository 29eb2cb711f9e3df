using System.Xml.Linq;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Модули пакета, объявленные его PackageContents.xml.
/// </summary>
public static class PackageContentsModules
{
    /// <summary>Имена модулей (<c>ComponentEntry@ModuleName</c>) из прочитанного манифеста.</summary>
    public static IReadOnlyList<string> ModuleNames(XDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        return
        [
            .. doc.Descendants().Where(e => e.Name.LocalName == "ComponentEntry")
                    .Select(e => (string?)e.Attribute("ModuleName"))
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Select(m => m!)
        ];
    }

    /// <summary>Модули манифеста, которых нет на диске в бандле.</summary>
    public static IReadOnlyList<string> MissingOnDisk(string packageContentsPath, string bundlePath)
    {
        ArgumentNullException.ThrowIfNull(packageContentsPath);
        ArgumentNullException.ThrowIfNull(bundlePath);
        var doc = XDocument.Load(packageContentsPath);
        return ModuleNames(doc).Where(m => !File.Exists(ToFullPath(bundlePath, m))).ToList();
    }

    /// <summary>Путь модуля из манифеста: начальное <c>./</c> снимается, слэши заменяются платформенным разделителем.</summary>
    public static string ToFullPath(string bundlePath, string moduleName)
    {
        // Only a single leading "./" or ".\\" is removed; backslashes elsewhere in the name are
        // left as they are, and only forward slashes are mapped to the platform separator.
        var relative = moduleName.StartsWith("./", StringComparison.Ordinal) ||
            moduleName.StartsWith(".\\", StringComparison.Ordinal)
            ? moduleName[2..]
            : moduleName;
        return Path.GetFullPath(Path.Combine(bundlePath, relative.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// Определяет модуль продукта в бандле либо, если релиз объявляет рантаймы, нагрузку каждого из них.
    /// </summary>
    /// <returns>
    /// Путь модуля и рантаймы разбивки. Модуль — <c>NetloadDllPath</c> из объявления,
    /// единственная установка бандла или плоский состав нагрузки. Разбивка — <c>null</c>, если релиз
    /// не объявляет рантаймов.
    /// </returns>
    public static (string Module, List<Models.RuntimeTarget>? Targets) Resolve(string bundlePath, string productSlug,
        ApiClient.DownloadInfoDto release)
    {
        ArgumentNullException.ThrowIfNull(bundlePath);
        ArgumentNullException.ThrowIfNull(productSlug);
        ArgumentNullException.ThrowIfNull(release);

        var discovered = BundlePayloadDiscovery.Discover(bundlePath, productSlug);

        if (release.TargetRuntimes is { Count: > 0 } declared)
        {
            var targets = new List<Models.RuntimeTarget>(declared.Count);
            foreach (var target in declared)
            {
                // Объявленный DllPath используется, если он есть на диске; иначе — нагрузка того же
                // семейства рантайма из самого бандла.
                var module = ExistingRelative(bundlePath, target.DllPath)
                    ?? discovered.FirstOrDefault(d => SameFamily(d.Framework, target.Framework))?.DllPath;
                // The exception lists the declared DllPath, which may be null or blank when the
                // declaration had none.
                if (module is null)
                {
                    throw new PackageIncompleteException(
                        $"нагрузка рантайма {target.Framework} не найдена в {bundlePath}",
                        [target.DllPath]);
                }

                targets.Add(new Models.RuntimeTarget
                {
                    Framework = target.Framework,
                    DllPath = module,
                    SeriesMin = target.SeriesMin,
                    SeriesMax = target.SeriesMax,
                });
            }

            // With declared runtimes the single-module slot is never meaningful, so callers must
            // read Targets whenever it is non-null; Module is a null forced past the non-nullable
            // type.
            return (null!, targets);
        }

        var pinned = ExistingRelative(bundlePath, release.NetloadDllPath);
        // Order of preference: the pinned NetloadDllPath if it exists, then the only discovered
        // runtime payload, then a flat scan only when discovery found nothing. Two or more
        // discovered payloads with no pin yield null, because neither fallback applies.
        var selected = pinned
            ?? (discovered.Count == 1 ? discovered[0].DllPath : null)
            ?? (discovered.Count == 0 ? FlatPayload(bundlePath, productSlug) : null);
        if (selected is null)
        {
            throw new PackageIncompleteException(
                discovered.Count == 0
                    ? $"нагрузка продукта не найдена в {bundlePath}"
                    : $"нагрузка неоднозначна: {discovered.Count} рантайма в бандле при релизе без рантаймов",
                [release.NetloadDllPath ?? string.Empty]);
        }

        return (selected, null);
    }

    /// <summary>
    /// Плоский состав бандла без подкаталогов рантаймов. Пустой результат — у бандла нет однозначной
    /// нагрузки этого продукта.
    /// </summary>
    private static string? FlatPayload(string bundlePath, string productSlug)
    {
        if (!Directory.Exists(bundlePath))
        {
            return null;
        }

        var (module, ambiguous) = BundlePayloadDiscovery.Find(Directory.GetFiles(bundlePath, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(bundlePath, f)), productSlug);
        // When several files match, the flat scan returns nothing rather than picking one.
        return ambiguous ? null : module;
    }

    /// <summary>
    /// Путь из объявления, если файл есть на диске, в относительном виде с прямыми слэшами.
    /// </summary>
    private static string? ExistingRelative(string bundlePath, string? declared)
    {
        if (string.IsNullOrWhiteSpace(declared) || !File.Exists(ToFullPath(bundlePath, declared)))
        {
            return null;
        }

        // The result is relative with forward slashes, e.g. ".\\net8\\a.dll" becomes "net8/a.dll".
        // TrimStart removes every leading dot and slash, not only one "./" prefix, so a leading
        // "../" is stripped as well.
        return declared.TrimStart('.', '/', '\\').Replace('\\', '/');
    }

    /// <summary>
    /// Two values count as one family only when FamilyOf gives a non-null result for the first, so
    /// two unrecognised frameworks never match each other.
    /// </summary>
    private static bool SameFamily(string? a, string? b) =>
        BundlePayloadDiscovery.FamilyOf(a) is { } fa && fa == BundlePayloadDiscovery.FamilyOf(b);

    /// <summary>
    /// Требование к числу модулей манифеста: <see cref="AnyExisting"/> допускает манифест без модулей.
    /// </summary>
    public enum ModuleRequirement { Unknown, AtLeastOne, AnyExisting }

    /// <summary>Проверить и записать манифест с требованием хотя бы одного модуля.</summary>
    public static void WriteVerified(XDocument doc, string packageContentsPath, string bundlePath)
        => WriteVerified(doc, packageContentsPath, bundlePath, ModuleRequirement.AtLeastOne);

    /// <summary>Проверить и записать манифест.</summary>
    public static void WriteVerified(XDocument doc, string packageContentsPath, string bundlePath,
        ModuleRequirement requirement)
        => WriteVerified(doc, packageContentsPath, bundlePath, requirement, []);

    /// <summary>
    /// <paramref name="mayBeAbsent"/> несут модули, которых в бандле на диске может не быть: их отсутствие
    /// не считается ошибкой.
    /// </summary>
    public static void WriteVerified(XDocument doc, string packageContentsPath, string bundlePath,
        ModuleRequirement requirement, IReadOnlyCollection<string> mayBeAbsent)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(packageContentsPath);
        ArgumentNullException.ThrowIfNull(bundlePath);
        ArgumentNullException.ThrowIfNull(mayBeAbsent);

        var missing = ModuleNames(doc)
            .Where(m => !mayBeAbsent.Contains(m, StringComparer.Ordinal) && !File.Exists(ToFullPath(bundlePath, m)))
            .ToList();
        // An empty manifest also has nothing missing, so this check has to come before the
        // missing-count check or an empty manifest would pass under AtLeastOne.
        if (ModuleNames(doc).Count == 0 && requirement != ModuleRequirement.AnyExisting)
        {
            throw new PackageIncompleteException("в манифесте нет ни одного модуля", []);
        }
        if (missing.Count > 0)
        {
            throw new PackageIncompleteException("модули манифеста отсутствуют на диске", missing);
        }

        // Запись — во временный файл рядом и атомарный переход. Сбой записи поднимается наружу с исходным сообщением.
        var temp = packageContentsPath + ".k1406new";
        PackageContentsXmlHelper.SaveSync(doc, temp);
        // The saved file is reloaded and checked again so that what lands on disk, not just the
        // in-memory document, names only modules that exist; modules in mayBeAbsent are excused
        // here as well.
        var residual = MissingOnDisk(temp, bundlePath)
            .Where(m => !mayBeAbsent.Contains(m, StringComparer.Ordinal))
            .ToList();
        if (residual.Count > 0)
        {
            File.Delete(temp);
            throw new PackageIncompleteException("после записи модули не сходятся с диском", residual);
        }
        try
        {
            // Временный файл создан в той же папке, что и целевой.
            File.Move(temp, packageContentsPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup failures are swallowed so that the rethrow below reports the original move
            // error, not the delete error.
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Истина, если платформы компонентов указаны раздельными записями, без составных значений через <c>|</c>.
    /// </summary>
    public static bool PlatformsInSeparateEntries(IEnumerable<XElement> componentEntries)
    {
        var platforms = componentEntries
            .Select(ce => ce.Element("RuntimeRequirements")?.Attribute("Platform")?.Value)
            .Where(p => !string.IsNullOrEmpty(p))
            .ToList();
        // A list with no Platform values gives false, so a manifest that declares no platforms is
        // not reported as split.
        return platforms.Count > 0 && platforms.All(p => !p!.Contains('|'));
    }
}

/// <summary>
/// Пакет продукта неполон: модули манифеста не найдены в бандле.
/// </summary>
public sealed class PackageIncompleteException : InvalidOperationException
{
    public PackageIncompleteException(string reason, IReadOnlyList<string> modules)
        : base($"Пакет продукта неполон: {reason}")
    {
        Modules = modules;
    }

    public IReadOnlyList<string> Modules { get; }
}
