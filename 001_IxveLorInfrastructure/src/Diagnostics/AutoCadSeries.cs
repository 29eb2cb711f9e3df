using System.Globalization;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// Interpretation of the ObjectARX R-series product code: "R" + Autodesk major
/// [+ "." + minor] — R24.0 AutoCAD 2021, R24.2 AutoCAD 2023, R25.1 AutoCAD 2026.
/// </summary>
public static class AutoCadSeries
{
    /// <summary>
    /// Parses an R-series product code into a comparable version number
    /// (major + minor / 1000). Null when the code carries no parseable number.
    /// </summary>
    public static double? Parse(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;
        var text = code.Trim();
        // The "R" prefix is accepted in either case.
        if (text.Length > 1 && char.ToUpperInvariant(text[0]) == 'R')
        {
            // A lone "R" is left as it is and fails the integer parse, returning null.
            text = text[1..];
        }

        var parts = text.Split('.');
        // Only the major part must parse. "24.x" gives 24.0 because an unreadable minor leaves
        // minor at 0.
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var major))
            return null;
        var minor = 0;
        if (parts.Length > 1)
        {
            int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minor);
        }
        // Minor is scaled by 1000, so "R24.2" gives 24.002 and "R24.10" gives 24.010, above 24.2.
        // Splitting on '.' keeps a third part out of the value.
        return major + (minor / 1000.0);
    }

    /// <summary>True when both codes parse and the candidate is at least the minimum.</summary>
    public static bool IsAtLeast(string? code, string? minimum)
        => Parse(code) is { } c && Parse(minimum) is { } m && c >= m;

    /// <summary>
    /// User-facing name for an R-series code. Unmapped codes fall back to
    /// "AutoCAD (code)" so a newer Autodesk release is not given a wrong year.
    /// Callers with a richer fallback call <see cref="TryGetDisplayName"/> instead.
    /// </summary>
    public static string ToDisplayName(string? code)
        => TryGetDisplayName(code, out var name) ? name! : $"AutoCAD ({name})";

    /// <summary>
    /// "AutoCAD 2021 (R24.0)" for a mapped code, else <paramref name="fallback"/>.
    /// </summary>
    public static string? ToSeriesLabel(string? code, string? fallback)
        => string.IsNullOrWhiteSpace(code) || !TryGetDisplayName(code, out var name)
            ? fallback
            : $"{name} ({code!.Trim()})";

    public static bool TryGetDisplayName(string? code, out string? displayName)
    {
        // Null and whitespace collapse to empty, so both take the plain "AutoCAD" branch.
        var codeString = string.IsNullOrWhiteSpace(code) ? string.Empty : code.Trim();
        if (codeString.Length == 0)
        {
            // A missing release code is reported as plain "AutoCAD".
            displayName = "AutoCAD";
            // Reports success even though no release is mapped, so ToDisplayName and ToSeriesLabel
            // treat a blank code as a known name.
            return true;
        }

        // Normalize case and the "R" prefix the same way Parse does.
        var normalizedCode = codeString.ToUpperInvariant();
        // Mirrors Parse, so "r24.2" and "24.2" map alike. The lookup is an exact text match, so
        // "R24.20" or "R24" stay unmapped.
        if (normalizedCode.Length > 1 && normalizedCode[0] == 'R')
        {
            normalizedCode = normalizedCode[1..];
        }

        displayName = normalizedCode switch
        {
            "23.0" => "AutoCAD 2019",
            "23.1" => "AutoCAD 2020",
            "24.0" => "AutoCAD 2021",
            "24.1" => "AutoCAD 2022",
            "24.2" => "AutoCAD 2023",
            "24.3" => "AutoCAD 2024",
            "25.0" => "AutoCAD 2025",
            "25.1" => "AutoCAD 2026",
            "26.0" => "AutoCAD 2027",
            _ => null
        };
        if (displayName is null)
        {
            // On failure the trimmed input, with its original case and prefix, is handed back.
            // ToDisplayName uses it to build "AutoCAD (R99.0)".
            displayName = codeString;
            return false;
        }
        return true;
    }
}
