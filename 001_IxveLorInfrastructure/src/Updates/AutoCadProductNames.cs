using System;
using System.Collections.Generic;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Canonical AutoCAD product names and the check of a product against a supported list.
/// </summary>
internal static class AutoCadProductNames
{
    internal const string Pattern = "AutoCAD*";

    /// <summary>
    /// Canonical returns the spelling stored here, so the casing given in this list is the casing
    /// callers receive.
    /// </summary>
    internal static readonly IReadOnlyList<string> Known = new[]
    {
        abp.boy.O(), abp.boy.ag(), abp.boy.aH(), abp.boy.ah(), abp.boy.aI(), abp.boy.ai(), abp.boy.aJ(), abp.boy.aj(), abp.boy.aG(),
    };

    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        [abp.boy.aK()] = abp.boy.ag(),
    };

    /// <summary>True when the list holds the product itself or the catch-all entry.</summary>
    internal static bool IsSupported(IEnumerable<string> supported, string product)
    {
        // A product with an unknown name is still compared by its trimmed spelling, so products
        // that are not listed can match exact entries.
        var wanted = Canonical(product) ?? product.Trim();
        foreach (var entry in supported)
        {
            // Null entries trim to null and can never match.
            var name = Canonical(entry) ?? entry?.Trim();
            // The catch-all entry supports every product, whatever name is asked for.
            if (string.Equals(name, abp.boy.aG(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Returns the canonical spelling of a product name, or null when it is unknown.</summary>
    internal static string? Canonical(string? name)
    {
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        foreach (var known in Known)
        {
            if (string.Equals(known, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return known;
            }
        }

        // Aliases are consulted only after the known names, and each alias maps to one canonical
        // known name.
        return Aliases.TryGetValue(trimmed, out var canonical) ? canonical : null;
    }
}
