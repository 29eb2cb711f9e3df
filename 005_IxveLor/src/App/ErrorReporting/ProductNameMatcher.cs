using System;
using System.Collections.Generic;
using fa;

namespace App.ErrorReporting
{
    /// <summary>Normalizes host product names and checks whether a product is among a list of names.</summary>
    internal static class ProductNameMatcher
    {
        internal const string AutoCadPattern = "AutoCAD*";

        /// <summary>
        /// Order matters: NormalizeProductName returns the first case-insensitive match from this
        /// list.
        /// </summary>
        internal static readonly IReadOnlyList<string> KnownProductNames = new[]
        {
            StringTable.CF(),
            StringTable.Cf(),
            StringTable.CG(),
            StringTable.Cg(),
            StringTable.CH(),
            StringTable.Ch(),
            StringTable.CI(),
            StringTable.Ci(),
            StringTable.Ce(),
        };

        /// <summary>
        /// Case-insensitive keys, so alias lookups match any casing, the same as the known names.
        /// </summary>
        private static readonly Dictionary<string, string> ProductNameAliases = new(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.CJ()] = StringTable.Cf(),
        };

        /// <summary>
        /// Returns <c>true</c> when any of <paramref name="names"/> matches <paramref name="productName"/>
        /// or the catch-all product name.
        /// </summary>
        internal static bool ContainsProductName(IEnumerable<string> names, string productName)
        {
            // Unknown names fall back to their trimmed text, so two unknown but identical names
            // still match.
            var target = NormalizeProductName(productName) ?? productName.Trim();
            foreach (var name in names)
            {
                // A null entry in names gives a null candidate, which matches neither the
                // catch-all nor the target.
                var candidate = NormalizeProductName(name) ?? name?.Trim();
                // A list holding the catch-all name matches every product, whatever the target is.
                if (string.Equals(candidate, StringTable.Ce(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(candidate, target, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Maps a product name to its canonical spelling, or <c>null</c> when it is unknown or blank.</summary>
        internal static string? NormalizeProductName(string? name)
        {
            var trimmed = name?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return null;
            }

            foreach (var known in KnownProductNames)
            {
                if (string.Equals(known, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return known;
                }
            }

            // Aliases are tried only after the known names, and map to a canonical spelling that
            // is itself in the known list.
            return ProductNameAliases.TryGetValue(trimmed, out var canonical) ? canonical : null;
        }
    }
}
