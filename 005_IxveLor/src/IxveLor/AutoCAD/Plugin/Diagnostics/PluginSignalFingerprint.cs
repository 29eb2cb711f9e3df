using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using App.ErrorReporting;

namespace IxveLor.AutoCAD.Plugin.Diagnostics;

/// <summary>
/// Identical-bug detection for the plugin's signal — the fingerprint ingredients are the
/// signal kind, the exception type, the trimmed stack trace, the product key, the plugin
/// build and, when one is given, a discriminator. Never a message.
/// </summary>
public static class PluginSignalFingerprint
{
    /// <summary>
    /// <paramref name="productKey"/> and <paramref name="build"/> are explicit arguments
    /// like every other ingredient; a <c>null</c> is an empty ingredient.
    /// </summary>
    public static string Compute(string kind, string exceptionType, string stackTrace, string productKey, string build, string discriminator = null)
    {
        // Order matters: reordering or adding an ingredient changes every fingerprint and breaks
        // deduplication against existing files.
        List<string> ingredients = new()
        {
            kind ?? string.Empty,
            exceptionType ?? string.Empty,
            DiagnosticText.TrimStackTrace(stackTrace),
            productKey ?? string.Empty,
            DiagnosticText.ToMajorMinorVersion(build),
        };

        // An empty discriminator is left out entirely, so it hashes the same as no discriminator
        // at all.
        if (!string.IsNullOrEmpty(discriminator))
        {
            ingredients.Add(discriminator);
        }

        string joined = string.Join(StringTable.CB(), ingredients);
        using SHA256 sha = SHA256.Create();
        // The result is 64 lowercase hex characters: 32 hash bytes with the separators removed.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(joined)))
            .Replace(StringTable.Cz(), string.Empty)
            .ToLowerInvariant();
    }
}
