using System;
using System.Collections.Generic;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
///     Bir üründe sürüm + plan katmanı + lisans kaynağı satırını yerelleştirilmiş metin olarak kurar.
/// </summary>
public static class ReviewAtReviewText
{
    private static LocalizationService Loc => LocalizationService.Instance;

    // Ham katman anahtarı → yerelleştirme anahtarı.
    private static readonly IReadOnlyDictionary<string, string> TierKeys =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["IRsUNBUTP7JW"] = "RisM01DR94F8",
            ["NiYsBKT"] = "OltRw5GB",
            ["IRsUNBUTP6JW"] = "vtHQNGU0"
        };

    // Lisans kaynağı → yerelleştirme anahtarı. Bilinmeyen kaynak "veri yok" olarak gösterilir.
    private static readonly IReadOnlyDictionary<string, string> SourceKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mdBbtmRJDuPo6qjxw9ib3PxD1g"] = "RisM01DRCR21",
            ["NiYsCwk"] = "XsQk5DqW",
            ["IRsUNBUTP7JW"] = "RisM01DRAE9T",
            ["SourceKey4"] = "SourceLabel4",
            ["SourceKey5"] = "SourceLabel5"
        };

    /// <summary>Yalnız sürüm satırı; sürüm boşsa boş metin.</summary>
    public static string VersionLine(string version)
        => string.IsNullOrWhiteSpace(version)
            ? string.Empty
            : string.Format(Loc["RisM01DR6LHR"], version);

    /// <param name="version">zaten biçimli sürüm metni ("v1.2.3")</param>
    /// <param name="planTier">plan katmanı</param>
    /// <param name="licenceSource">lisans kaynağı sembolü</param>
    public static string Line(string version, string planTier, string licenceSource)
    {
        // Each missing part shows this text, and it is also what the full line falls back to.
        var noData = Loc["RisM01DRBA3W"];

        string v = string.IsNullOrWhiteSpace(version)
            ? noData
            : string.Format(Loc["RisM01DRCR3K"], version);

        string t;
        // Plan tiers match without regard to case, while license sources need an exact match.
        t = planTier != null && TierKeys.TryGetValue(planTier, out var tierKey)
            ? string.Format(Loc["RisM01DRDM5H"], Loc[tierKey])
            : noData;

        string src = SourceLabel(licenceSource, noData);

        // The parts are compared by text, so if every part came out as the no-data text, the line
        // shows it once instead of three times.
        return v == noData && t == noData && src == noData
            ? string.Format(Loc["RisM01DREU8I"], noData)
            : string.Format(Loc["RisM01DREU8I"], string.Join("NiYsCwI", v, t, src));
    }

    /// <summary>Yalnız katman adı; katman bilinmiyorsa <paramref name="noData"/>.</summary>
    public static string TierName(string planTier, string noData)
        => planTier != null && TierKeys.TryGetValue(planTier, out var key) ? Loc[key] : noData;

    /// <summary>Katman sözlükte kayıtlıysa adını verir ve true döner; değilse boş ad ve false.</summary>
    public static bool TryTierName(string planTier, out string name)
    {
        // Null is checked first because Dictionary.TryGetValue throws on a null key.
        if (planTier != null && TierKeys.TryGetValue(planTier, out var key))
        {
            name = Loc[key];
            return true;
        }

        name = string.Empty;
        return false;
    }

    private static string SourceLabel(string source, string noData)
        => source != null && SourceKeys.TryGetValue(source, out var key) ? Loc[key] : noData;
}
