namespace IxveLor.Infrastructure.Installation.Integrity;

using System;
using System.IO;

/// <summary>
/// Tamir edilecek ürünün kurulum paketinin yerini MSI'nın kendi defterinden okur.
/// </summary>
/// <remarks>
/// Paket yolu, ürünün kayıtlı son kaynağı ile paket adından birleştirilir. Kaynak değeri
/// <c>tür;sıra;dizin</c> biçimindedir; yalnız beklenen türdeki tam nitelikli dizinler kabul edilir.
/// </remarks>
public static class RepairSource
{
    /// <summary>
    /// <paramref name="query"/> üzerinden sorgulanan <paramref name="productCode"/> için MSI'nın kayıtlı
    /// paketinin tam yolu; bilinmiyorsa ya da belirgin değilse <c>null</c>.
    /// </summary>
    public static string? RegisteredPackagePath(IMsiInstallerQuery query, Guid productCode)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Both the package name and the last used source must be present; if either is missing
        // Combine returns null.
        var packageName = query.ProductProperty(productCode, abp.boy.nk());
        return Combine(query.ProductProperty(productCode, abp.boy.nL()), packageName);
    }

    /// <summary>
    /// Saf birleştirici; MSI değeri ile paket adı birleşince disk üzerindeki yol olur.
    /// </summary>
    /// <param name="lastUsedSource">Değer kendisi, ön ek yok.</param>
    /// <param name="packageName">Paketin kendi dosya adı.</param>
    public static string? Combine(string? lastUsedSource, string? packageName)
    {
        if (string.IsNullOrWhiteSpace(lastUsedSource) || string.IsNullOrWhiteSpace(packageName))
        {
            return null;
        }

        // The split is limited to 3 parts so a directory that itself contains ';' stays whole in
        // the third field.
        var fields = lastUsedSource.Split(';', 3);
        if (fields.Length != 3 || !string.Equals(fields[0], abp.boy.nl(), StringComparison.OrdinalIgnoreCase))
        {
            // Yeni bir biçim ya da bozuk bir değer: yolu tahminle birleştirmek yerine yok say.
            return null;
        }

        var directory = fields[2];
        // Only fully qualified directories are accepted, so a relative value is never resolved
        // against the current directory.
        return string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory)
            ? null
            : Path.Combine(directory, packageName);
    }

    /// <summary>
    /// Defterdeki paket yolu biliniyor ve o yolda dosya varsa <c>true</c>.
    /// </summary>
    /// <param name="query">Defter okuyucusu.</param>
    /// <param name="productCode">Tamir kararı verilmiş olan ürün.</param>
    /// <param name="fileExists">Yolun dosya olarak var olduğunu söyleyen adım; test kurallarıyla doldurmak için.</param>
    public static bool IsAvailable(IMsiInstallerQuery query, Guid productCode, Func<string, bool> fileExists)
    {
        // query is checked inside RegisteredPackagePath; only the delegate needs checking here.
        ArgumentNullException.ThrowIfNull(fileExists);

        var path = RegisteredPackagePath(query, productCode);
        return path is not null && fileExists(path);
    }

    /// <summary>
    /// İki sürüm yazısı, eksik parçalar sıfırla tamamlandığında aynıysa <c>true</c>; biri okunamazsa
    /// <c>false</c>.
    /// </summary>
    public static bool SameVersion(string? left, string? right)
    {
        var parsedLeft = ParseVersion(left);
        // A null left side returns false, so two unreadable values are never treated as the same.
        return parsedLeft is not null && parsedLeft == ParseVersion(right);
    }

    /// <summary>
    /// İki paket kodu GUID olarak aynıysa <c>true</c>; biri okunamazsa <c>false</c>.
    /// </summary>
    public static bool SamePackageCode(string? left, string? right)
    {
        var parsedLeft = ParsePackageCode(left);
        return parsedLeft is not null && parsedLeft == ParsePackageCode(right);
    }

    /// <summary>
    /// Sürümü okur ve eksik yapı/düzeltme parçalarını sıfırla tamamlar; okunamazsa <c>null</c>.
    /// </summary>
    internal static Version? ParseVersion(string? text)
    {
        if (!Version.TryParse(text, out var parsed))
        {
            return null;
        }

        return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
    }

    internal static string? ParsePackageCode(string? text)
    {
        // The "B" form gives one braced text form, so different spellings of the same GUID compare
        // equal as strings.
        return Guid.TryParse(text?.Trim(), out var parsed) ? parsed.ToString("B") : null;
    }
}
