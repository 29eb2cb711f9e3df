using System.Xml.Linq;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Поиск наших бандлов вне того места, где их держит панель. Только НАХОДИТ: удаление решает
/// пользователь (баннер на главной, <c>StaleBundleRemoval</c>).
/// </summary>
public static class StaleBundleDetector
{
    /// <summary>
    /// Папки <c>*.bundle</c> верхнего уровня каждого корня. Копия продукта — свой бандл со слагом
    /// записи состояния, лежащий не по её пути, когда копия панели на месте. Бандл без записи —
    /// копия вне панели, но только при недавнем отказе сервера по ключу продукта: иначе ничто не
    /// говорит, что он мешает.
    /// </summary>
    public static IReadOnlyList<StaleBundleInfo> Find(
        IEnumerable<string> searchRoots,
        string platformBundle,
        IReadOnlyCollection<InstalledProductRecord> records,
        bool stateKnown,
        bool unknownKeySeenRecently)
    {
        var found = new List<StaleBundleInfo>();
        // Без прочитанного состояния неизвестно, какая копия панели, и ничего не находится.
        if (!stateKnown)
        {
            return found;
        }

        var kept = new HashSet<string>(
            records.Where(r => !string.IsNullOrWhiteSpace(r.InstallPath)).Select(r => LegacyBundleCleanup.Normalize(r.InstallPath)));
        var platform = LegacyBundleCleanup.Normalize(platformBundle);
        foreach (var root in searchRoots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var dir in Directory.GetDirectories(root, "*.bundle", SearchOption.TopDirectoryOnly))
            {
                var path = LegacyBundleCleanup.Normalize(dir);
                if (path == platform || kept.Contains(path) || ProductBundleEvidence.Classify(dir) != BundleOrigin.Ours)
                {
                    continue;
                }

                var (slug, name, version) = ReadPackage(dir);
                var owner = records.FirstOrDefault(r => string.Equals(r.Slug, slug, StringComparison.OrdinalIgnoreCase));
                if (owner is not null)
                {
                    // Копия панели пропала — найденная может быть единственной, её не трогаем.
                    if (Directory.Exists(owner.InstallPath))
                    {
                        found.Add(new StaleBundleInfo(dir, StaleBundleKind.ProductCopy, name, version));
                    }
                }
                else if (unknownKeySeenRecently)
                {
                    found.Add(new StaleBundleInfo(dir, StaleBundleKind.OffPanelCopy, name, version));
                }
            }
        }

        return found;
    }

    /// <summary>Слаг, имя и версия из <c>PackageContents.xml</c>; без слага — имя папки без <c>.bundle</c>.</summary>
    private static (string Slug, string? Name, string? Version) ReadPackage(string dir)
    {
        var folder = Path.GetFileName(dir);
        var slug = folder.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) ? folder[..^".bundle".Length] : folder;
        try
        {
            var root = XDocument.Load(Path.Combine(dir, "PackageContents.xml")).Root;
            var declared = root?.Attribute(PackageContentsAttributes.ProductSlug)?.Value;
            return (string.IsNullOrWhiteSpace(declared) ? slug : declared,
                root?.Attribute(InstallationConstants.PackageXmlNameAttribute)?.Value,
                root?.Attribute(InstallationConstants.PackageXmlVersionAttribute)?.Value);
        }
        catch (Exception)
        {
            // Свой по manifest.json прежнего формата: только имя папки.
            return (slug, null, null);
        }
    }
}
