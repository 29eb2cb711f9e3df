using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using IxveLor.Infrastructure.Serialization;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Одно-единственное определение того, свой ли пакет. Найтись он может в каталоге продукта И в
/// <see cref="Plugin.AutodeskBundlePaths.ProductsLegacyRoots"/> — и это одни и те же два файла.
/// </summary>
public static class ProductBundleEvidence
{
    /// <summary>
    /// «Свой» — только по СВИДЕТЕЛЬСТВУ В ФАЙЛЕ: имя каталога происхождения не доказывает.
    /// Признак владельца — слаг продукта в <c>PackageContents.xml</c>; <c>manifest.json</c>
    /// прежнего формата засчитывается только с полем <c>productId</c>.
    /// Проба трогает только файлы внутри переданного каталога.
    /// </summary>
    public static bool IsOurs(string bundleDir) => Classify(bundleDir) == BundleOrigin.Ours;

    /// <summary>
    /// Order of proof: the PackageContents.xml slug first, then the legacy manifest; either one
    /// alone is enough to say Ours.
    /// </summary>
    public static BundleOrigin Classify(string bundleDir)
    {
        if (string.IsNullOrEmpty(bundleDir))
        {
            return BundleOrigin.Unknown;
        }

        BundleOrigin marker = ProbeProductSlugAttribute(bundleDir);
        if (marker == BundleOrigin.Ours)
        {
            return BundleOrigin.Ours;
        }

        BundleOrigin legacy = ProbeOwnLegacyManifest(bundleDir);
        if (legacy == BundleOrigin.Ours)
        {
            return BundleOrigin.Ours;
        }

        // Ни одного своего признака. Если хоть один файл не удалось ПРОЧИТАТЬ — это не утверждение
        // «чужой», а «не знаю»; решать должен вызывающий (не трогать и сказать в журнал).
        return marker == BundleOrigin.Unreadable || legacy == BundleOrigin.Unreadable
            ? BundleOrigin.Unreadable
            : BundleOrigin.NotOurs;
    }

    private static BundleOrigin ProbeProductSlugAttribute(string bundleDir)
    {
        string xml = Path.Combine(bundleDir, "PackageContents.xml");
        try
        {
            if (!File.Exists(xml))
            {
                return BundleOrigin.NotOurs;
            }

            // Пустое значение атрибута — тоже отсутствие признака.
            XAttribute? slug = XDocument.Load(xml).Root?.Attribute("ProductSlug");
            // A present but blank ProductSlug counts as NotOurs, not Unreadable, because the file
            // was read successfully.
            return slug is not null && !string.IsNullOrWhiteSpace(slug.Value)
                ? BundleOrigin.Ours
                : BundleOrigin.NotOurs;
        }
        catch (Exception)
        {
            // Any exception here, parse or I/O, means "could not read" rather than "foreign", so
            // the caller leaves the folder alone.
            return BundleOrigin.Unreadable;
        }
    }

    private static BundleOrigin ProbeOwnLegacyManifest(string bundleDir)
    {
        string json = Path.Combine(bundleDir, "manifest.json");
        try
        {
            if (!File.Exists(json))
            {
                return BundleOrigin.NotOurs;
            }

            // Для этого решения читаем ТОЛЬКО свидетельство владельца.
            OriginManifest? manifest = JsonSerializer.Deserialize<OriginManifest>(
                File.ReadAllText(json), InfrastructureJsonOptions.ManifestReading);
            // A missing or unparsable productId deserializes to Guid.Empty, which is treated as no
            // owner evidence.
            return manifest is not null && manifest.ProductId != Guid.Empty
                ? BundleOrigin.Ours
                : BundleOrigin.NotOurs;
        }
        catch (Exception)
        {
            return BundleOrigin.Unreadable;
        }
    }

    /// <summary>Ровно одно поле — его наличие и есть признак владельца в manifest.json прежнего формата.</summary>
    private sealed class OriginManifest
    {
        /// <summary>
        /// Only this one field is mapped, so other manifest content neither helps nor breaks the
        /// ownership check.
        /// </summary>
        [JsonPropertyName("productId")]
        public Guid ProductId { get; set; }
    }
}
