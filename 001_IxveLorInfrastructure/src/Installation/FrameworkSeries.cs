using System.Text.RegularExpressions;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Runtime payloads of a bundle: a DLL under a target-framework folder (<c>net48</c>,
/// <c>net8.0-windows</c>) is the payload of that runtime, serving host series from a declared
/// minimum to a declared maximum (<c>R24.0</c>, <c>R25.1</c>).
/// </summary>
public static class FrameworkSeries
{
    private static readonly Regex FrameworkFolder = new(@"^net\d+(\.\d+)*(-[a-z]+[\d.]*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Digits = new(@"\d+", RegexOptions.CultureInvariant);

    /// <summary>One payload found in the bundle.</summary>
    public sealed record Payload(string Framework, string DllPath, string? SeriesMin, string? SeriesMax);

    /// <summary>The payloads of a bundle.</summary>
    public sealed record Declared(IReadOnlyList<Payload> Payloads);

    /// <summary>The name with every run of digits replaced by '#': <c>net8.0-windows</c> gives <c>net#.#-windows</c>.</summary>
    public static string MaskNumbers(string name) => Digits.Replace(name.ToLowerInvariant(), "#");

    /// <summary>
    /// Picks, for every framework folder among <paramref name="relativePaths"/>, the DLL of the
    /// product: the one named after it, or the only DLL of the folder.
    /// </summary>
    public static Declared Canonicalize(
        IEnumerable<string> relativePaths, string? productName, string? declaredMin, string? declaredMax)
    {
        var payloads = new List<Payload>();
        var byFramework = relativePaths
            .Select(p => p.Replace('\\', '/'))
            .Where(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .Select(p => (Path: p, Framework: FrameworkOf(p)))
            .Where(x => x.Framework is not null)
            .GroupBy(x => x.Framework!, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

        foreach (var group in byFramework)
        {
            var dlls = group.Select(x => x.Path).ToList();
            var named = dlls.Where(p => NameMatches(p, productName)).ToList();
            var pick = named.Count == 1 ? named[0] : dlls.Count == 1 ? dlls[0] : null;
            if (pick is not null) payloads.Add(new Payload(group.Key, pick, declaredMin, declaredMax));
        }

        return new Declared(payloads);
    }

    /// <summary>Compares two series such as <c>R24.0</c> and <c>R25.1</c>; unparseable sorts first.</summary>
    public static int Compare(string? a, string? b)
    {
        var x = FrameworkRuntimeBands.Parse(a);
        var y = FrameworkRuntimeBands.Parse(b);
        if (x is null || y is null) return (x is null ? 0 : 1) - (y is null ? 0 : 1);
        return x.CompareTo(y);
    }

    internal static bool NameMatches(string relativePath, string? productName) =>
        !string.IsNullOrWhiteSpace(productName) &&
        string.Equals(Squash(Path.GetFileNameWithoutExtension(relativePath)), Squash(productName), StringComparison.OrdinalIgnoreCase);

    private static string Squash(string s) => new(s.Where(char.IsLetterOrDigit).ToArray());

    private static string? FrameworkOf(string relativePath)
    {
        var parts = relativePath.Split('/');
        for (var i = parts.Length - 2; i >= 0; i--)
        {
            if (FrameworkFolder.IsMatch(parts[i])) return parts[i].ToLowerInvariant();
        }

        return null;
    }
}

/// <summary>The host series each runtime family can load.</summary>
public static class FrameworkRuntimeBands
{
    private static readonly Regex Series = new(@"^\s*R?(\d+)(?:\.(\d+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // .NET Framework 4.x hosts run R19.0 to R24.3; .NET 8 hosts start at R25.0.
    private static readonly Dictionary<string, (string Low, string High)> Bands = new(StringComparer.Ordinal)
    {
        ["net#"] = ("R19.0", "R24.3"),
        ["net#.#"] = ("R25.0", "R25.1"),
        ["net#.#-windows"] = ("R25.0", "R25.1"),
    };

    public static bool TryRuntimeBounds(string? framework, out string low, out string high)
    {
        low = high = string.Empty;
        if (string.IsNullOrWhiteSpace(framework)) return false;
        if (!Bands.TryGetValue(FrameworkSeries.MaskNumbers(framework.Trim()), out var band)) return false;
        (low, high) = band;
        return true;
    }

    /// <summary>A series (<c>R24.1</c>, <c>24.1</c>, <c>25</c>) as a version; null when it is not one.</summary>
    public static Version? Parse(string? series)
    {
        if (series is null) return null;
        var m = Series.Match(series);
        if (!m.Success) return null;
        return new Version(int.Parse(m.Groups[1].Value), m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
    }
}
