/*
 * Reads the running program's informational version once, in the static constructor, and splits it
 * into a numeric part, an optional stage label and a build number taken from the numeric part's
 * third field. Parse and FormatDisplay are public and depend only on their arguments, so other
 * version strings can be run through the same rules; the cached properties hold their results for
 * the current program.
 */
using System.Reflection;

namespace IxveLor.Infrastructure;

public static class AppVersionInfo
{
    private const string GeneralAvailability = "ga";

    public static string Numeric { get; }

    public static string Stage { get; }

    public static int Build { get; }

    public static string Display { get; }

    static AppVersionInfo()
    {
        // With no entry assembly, this library's own assembly supplies the version instead.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AppVersionInfo).Assembly;
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        var (number, stage) = Parse(informational, assembly);
        Numeric = number;
        Stage = stage;
        Build = ParseBuild(Numeric);
        Display = FormatDisplay(Numeric, Stage);
    }

    public static (string Numeric, string? Stage) Parse(string? informationalVersion, Assembly? fallback = null)
    {
        var raw = informationalVersion;
        if (!string.IsNullOrEmpty(raw))
        {
            // Build metadata after '+' is dropped first, so "1.4.27-beta+abc" becomes
            // "1.4.27-beta" before the stage split.
            var plusIndex = raw.IndexOf('+');
            if (plusIndex >= 0)
                raw = raw[..plusIndex];
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            var fallbackText = fallback?.GetName().Version?.ToString(4) ?? string.Empty;
            return (fallbackText, null);
        }

        // Only the first dash splits: "1.2.3-rc-2" gives numeric "1.2.3" and stage "rc-2". An
        // empty stage, or "ga" in any letter case, becomes null.
        var dash = raw.IndexOf('-');
        if (dash < 0)
            return (raw, null);

        var numeric = raw[..dash];
        var stage = raw[(dash + 1)..].Trim();
        var normalized = string.IsNullOrEmpty(stage) ||
                         string.Equals(stage, GeneralAvailability, StringComparison.OrdinalIgnoreCase) ? null : stage;
        return (numeric, normalized);
    }

    private static int ParseBuild(string numeric)
    {
        var parts = numeric.Split('.');
        return parts.Length >= 3 && int.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var build)
            ? build
            : 0;
    }

    /// <summary>
    /// For numeric "1.4.27", stage "beta" gives "beta · 27", hideStage gives "27", and no stage
    /// gives "v1.4.27". When the third field is missing or not an integer, the build is 0, so "1.4"
    /// with "beta" shows just "beta".
    /// </summary>
    public static string FormatDisplay(string numeric, string? stage, bool hideStage = false)
    {
        if (string.IsNullOrEmpty(numeric))
            return string.Empty;

        var build = ParseBuild(numeric);
        if (!string.IsNullOrEmpty(stage))
        {
            if (hideStage)
                return build > 0 ? build.ToString(System.Globalization.CultureInfo.InvariantCulture) : ReleasedForm(numeric);
            return build > 0 ? $"{stage} · {build}" : stage;
        }

        return ReleasedForm(numeric);
    }

    private static string ReleasedForm(string numeric)
    {
        var parts = numeric.Split('.');
        return parts.Length >= 3 ? $"v{parts[0]}.{parts[1]}.{parts[2]}" : "v" + numeric;
    }
}
