/*
 * Maps category names and product names to one of seven icon key strings. KeyForCategory compares
 * the name with the localized labels looked up from LocalizationService.Instance on each call. It
 * therefore matches only names given in the current language. KeyForProductName looks for
 * substrings, ignoring case. In both methods the first matching check wins, and anything unmatched
 * gets Default.
 */
using System;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
/// Central registry of icon keys.
/// </summary>
public static class ProductGlyph
{
    public const string Tools = "IconWrench";
    public const string Layers = "IconList";
    public const string Converters = "IconFile";
    public const string Blocks = "IconBundle";
    public const string Styles = "IconDrop";
    public const string Dimensions = "IconSliders";
    public const string Default = "IconBox";

    /// <summary>
    /// The comparison is exact and case-sensitive. Some categories share a key; for example, both
    /// categoryGeodesicLib and categoryPointCloud map to Blocks.
    /// </summary>
    public static string KeyForCategory(string categoryName)
    {
        var s = LocalizationService.Instance;
        if (categoryName == s["categoryIsoTiles"]) return Layers;
        if (categoryName == s["categoryGeorefManager"]) return Converters;
        if (categoryName == s["categoryCartoSymbols"]) return Tools;
        if (categoryName == s["categoryTacticalLibs"]) return Default;
        if (categoryName == s["categoryGeodesicLib"]) return Blocks;
        if (categoryName == s["categoryBlueprintLib"]) return Dimensions;
        if (categoryName == s["categoryPointCloud"]) return Blocks;
        if (categoryName == s["categoryImagery"]) return Styles;
        if (categoryName == s["categoryOtherLibs"]) return Default;
        if (categoryName == s["categoryVisualStyles"]) return Styles;
        if (categoryName == s["categoryUpdates"]) return Tools;
        return Default;
    }

    /// <summary>
    /// Order decides ties. For example, "Cesium ISO 30X30" hits the "ISO 30X30" check first and
    /// returns Dimensions, not Styles.
    /// </summary>
    public static string KeyForProductName(string productName)
    {
        // A null name returns Default before Contains is reached, since IndexOf on a null haystack
        // would throw.
        if (productName is null) return Default;
        if (Contains(productName, "ISO 30X30")) return Dimensions;
        if (Contains(productName, "ISO 60X60")) return Blocks;
        if (Contains(productName, "ISO 120X120") || Contains(productName, "Cesium")) return Styles;
        if (Contains(productName, "Cartography Symbols")) return Converters;
        if (Contains(productName, "GeoReferencing") || Contains(productName, "Georeferencing")) return Styles;
        if (Contains(productName, "Visual Styles")) return Tools;
        return Default;
    }

    /// <summary>
    /// This is an ordinal, case-insensitive substring search.
    /// </summary>
    private static bool Contains(string haystack, string needle) =>
        haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
}
