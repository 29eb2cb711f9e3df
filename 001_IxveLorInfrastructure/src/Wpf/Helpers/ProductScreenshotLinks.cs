using System;
using System.Collections.Generic;
using IxveLor.Contracts.Links;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
///     Sunucudan gelen ekran görüntüsü adreslerini süzer: boşlar, izin verilmeyen adresler ve
///     yinelenenler elenir, liste <see cref="MaxCount"/> ile sınırlanır.
/// </summary>
public static class ProductScreenshotLinks
{
    /// <summary>
    ///     Ayrıntı görünümünde en çok kaç ekran görüntüsü gösterilir.
    /// </summary>
    public const int MaxCount = 10;

    /// <summary>
    ///     Kayıtlı liste bu süreden eskiyse yeniden getirilir.
    /// </summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(11);

    /// <summary>
    ///     Gelen dizi: kırpılır, yinelenenler elenir, sıra korunur, <see cref="MaxCount"/>'a
    ///     kesilir. <paramref name="urls"/> null ise boş dizi.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IReadOnlyList<string>? urls)
    {
        var result = new List<string>();
        if (urls is null) return result;

        // Ordinal comparison, so links that differ only in letter case are both kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in urls)
        {
            // The limit is checked before the next item, so after MaxCount accepted links the rest
            // of the input is never read.
            if (result.Count == MaxCount)
                break;
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            // Adres, izin verilen bağlantı kuralından geçmezse listeye girmez.
            var value = raw.Trim();
            // The allow check runs on the trimmed text, so surrounding spaces neither block a link
            // nor count as a difference in the duplicate check.
            if (!ExternalLinkPolicy.IsAllowed(value))
                continue;

            if (seen.Add(value))
                result.Add(value);
        }

        return result;
    }

    /// <summary>
    ///     <paramref name="loadedAtUtc"/>'tan bu yana <see cref="RefreshAfter"/> geçtiyse liste tazelenmeli.
    /// </summary>
    public static bool ShouldRefresh(DateTime loadedAtUtc, DateTime nowUtc)
        => nowUtc - loadedAtUtc >= RefreshAfter;
}
