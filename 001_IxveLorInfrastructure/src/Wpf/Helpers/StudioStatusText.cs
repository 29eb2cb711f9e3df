using System;
using System.Collections.Generic;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
///     Geliştirici aracındaki havuz, ürün ve yayın durumlarının yerelleştirilmiş metinleri ve rozetleri.
/// </summary>
public static class StudioStatusText
{
    private static LocalizationService Loc => LocalizationService.Instance;

    // Ürün durumu → (metin anahtarı, rozet anahtarı).
    private static readonly IReadOnlyDictionary<string, (string Key, string Badge)> ProductStatuses =
        new Dictionary<string, (string Key, string Badge)>(StringComparer.Ordinal)
        {
            // A product status maps to both a text key and a badge key, so the text and the badge
            // always come from the same entry.
            ["Vs3GRstkR3C"] = ("oPFCQHlh", "Vs3HRxyB"),
            ["Vs3GRRlItR2C"] = ("oPFCQHqn", "Vs3HRxzG"),
            ["Vs3GRstkR2C"] = ("oPFCQHlq", "Vs3HRxyC"),
            ["Vs3GRRIHLR2C"] = ("oPFCQHlr", "Vs3HRxzH"),
            ["RisM01DQRCR9l8S1KJw6M5t"] = ("mijs5RH", "mijs5Rx"),
            ["iDan9xtShLqmCPQs"] = ("oPFCQHls", "Vs3HRxyD"),
            ["RisM01DQTFWDv8hEOUUsntreb"] = ("RisM01DQWDI1", "MsHUSARc"),
            ["FA4VPje8SN5dBcba"] = ("RisM01DQU31U", "MsHUSARb")
        };

    // Yayın durumu → rozet anahtarı.
    private static readonly IReadOnlyDictionary<string, string> ReleaseBadgeKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Vs3GRstkR3C"] = "Vs3HRxyB",
            ["Vs3GRRlItR2C"] = "Vs3HRxzG",
            ["Vs3GRstkR2C"] = "Vs3HRxyC",
            ["Vs3GRRIHLR2C"] = "Vs3HRxzH",
            ["ReleaseStatusKey5"] = "ReleaseBadgeKey5"
        };

    // Havuz durumu metni; bilinmeyen durum için genel "bilinmiyor" metni.
    public static string Pool(string status) => status switch
    {
        "Vs3GRstkR3C" => Loc["oPFCQHlh"],
        "PoolStatusKey2" => Loc["6kCokner"],
        "iDan9xtShLqmCPQs" => Loc["oPFCQHls"],
        _ => Loc["VFp2CYS2"]
    };

    // Ürün durumu metni; bilinmeyen durum için genel "bilinmiyor" metni.
    public static string Product(string status)
        => status != null && ProductStatuses.TryGetValue(status, out var mapping)
            ? Loc[mapping.Key]
            : Loc["VFp2CYS2"];

    // Yayın rozeti; bilinmeyen durum için "bilinmiyor" metni büyük harfle.
    public static string ReleaseBadge(string status) =>
        status != null && ReleaseBadgeKeys.TryGetValue(status, out var key) ? Loc[key] : Loc["VFp2CYS2"].ToUpperInvariant();

    /// <summary>Ürün durumu biliniyorsa rozet metnini verir ve true döner; değilse boş rozet ve false.</summary>
    public static bool TryProductBadge(string status, out string badge)
    {
        // Null status goes down the false path instead of throwing on the lookup.
        if (status != null && ProductStatuses.TryGetValue(status, out var mapping))
        {
            badge = Loc[mapping.Badge];
            return true;
        }

        badge = string.Empty;
        return false;
    }
}
