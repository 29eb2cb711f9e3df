/*
 * Builds a normalized AutoCAD compatibility record from raw settings, then checks an installed
 * version and platform string against it. Normalize picks one of three shapes: an override gives
 * Any; parseable per-runtime entries give Constrained windows clamped to each runtime's native
 * range; otherwise a min/max pair gives one RequiresCompatibility window, or Any when both bounds
 * are unusable. Evaluate parses the stored bound strings back through the same decoder. Series are
 * (Major, Minor) tuples, which compare major first and then minor.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure;

/// <summary>
/// Version-compatibility policy for AutoCAD add-ins. Supports explicit per-runtime version windows
/// or a plain minimum/maximum version range.
/// </summary>
internal static class AcadCompatibilityPolicy
{
    internal enum AcadVersionPolicyKind { Any, Constrained, RequiresCompatibility }

    internal enum AcadCompatibilityResult { Unrestricted, Compatible, Incompatible, Unverified }

    internal readonly record struct AcadCompatibilityWindow(string? AcadVersion, string? EffectiveMin, string? EffectiveMax);

    internal sealed record AcadCompatibility(
        AcadVersionPolicyKind Policy,
        IReadOnlyList<AcadCompatibilityWindow> AcadRuntimes,
        IReadOnlyList<string> SupportedPlatforms);

    internal const string PlatformIdAcad = "AutoCAD";

    /// <summary>
    /// Input is trimmed and lower-cased first. Both spellings map to RequiresCompatibility, and
    /// null, empty or unknown text falls to Any. KindToString writes the hyphenated form, which
    /// this method reads back.
    /// </summary>
    internal static AcadVersionPolicyKind ParseKind(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "constrained" => AcadVersionPolicyKind.Constrained,
            "requirescompatibility" or "requires-compatibility" => AcadVersionPolicyKind.RequiresCompatibility,
            _ => AcadVersionPolicyKind.Any,
        };
    }

    internal static string KindToString(AcadVersionPolicyKind kind) => kind switch
    {
        AcadVersionPolicyKind.Constrained => "constrained",
        AcadVersionPolicyKind.RequiresCompatibility => "requires-compatibility",
        _ => "any",
    };

    internal static AcadCompatibility Normalize(
        IEnumerable<(string AcadVersion, string EffectiveMin, string EffectiveMax)>? runtimes,
        string? minVersion,
        string? maxVersion,
        bool compatibilityOverride,
        IEnumerable<string>? supportedPlatforms)
    {
        var normalizedPlatforms = NormalizePlatforms(supportedPlatforms);
        // The override drops both the runtimes and the min/max pair, but the normalized platforms
        // are kept.
        if (compatibilityOverride)
            return new AcadCompatibility(AcadVersionPolicyKind.Any, Array.Empty<AcadCompatibilityWindow>(), normalizedPlatforms);
        var normalizedRuntimes = runtimes?.ToList();
        // An empty or null runtime list skips straight to the min/max path.
        if (normalizedRuntimes is { Count: > 0 })
        {
            var windows = new List<AcadCompatibilityWindow>();
            var hasValidRuntime = false;
            foreach (var runtime in normalizedRuntimes)
            {
                // Entries whose AcadVersion fails to parse are skipped. If none parse,
                // hasValidRuntime stays false and the min/max path is used instead.
                if (!AcadVersionDecoder.TryParseVersionNumber(runtime.AcadVersion, out var nativeMin, out var nativeMax))
                    continue;
                hasValidRuntime = true;
                // A missing or unusable requested bound falls back to the native one. LaterSeries
                // then keeps the window from starting before the native minimum. For example, a
                // requested (23,1) against a native (24,0) gives (24,0).
                var requestedMin = AcadVersionDecoder.ParseUsableSeriesOrUnCapped(runtime.EffectiveMin)
                                   ?? AcadVersionDecoder.ParseUsableSeriesOrUnCapped(nativeMin)!.Value;
                var effectiveMin = LaterSeries(requestedMin, AcadVersionDecoder.ParseUsableSeriesOrUnCapped(nativeMin)!.Value);
                var requestedMax = AcadVersionDecoder.ParseUsableSeriesOrUnCapped(runtime.EffectiveMax)
                                   ?? AcadVersionDecoder.ParseUsableSeriesOrUnCapped(nativeMax)!.Value;
                var effectiveMax = EarlierSeries(requestedMax, AcadVersionDecoder.ParseUsableSeriesOrUnCapped(nativeMax)!.Value);
                // A window whose clamped minimum is above its maximum is dropped. An example is a
                // requested minimum (25,0) against a native maximum (24,3).
                if (effectiveMin.CompareTo(effectiveMax) > 0)
                    continue;
                windows.Add(new AcadCompatibilityWindow(
                    runtime.AcadVersion.Trim(),
                    FormatSeries(effectiveMin),
                    FormatSeries(effectiveMax)));
            }

            // Constrained is returned once any runtime parsed, even when every window was dropped.
            // With an empty list, Evaluate finds no match and reports Incompatible for any
            // parseable installed version.
            if (hasValidRuntime)
                return new AcadCompatibility(AcadVersionPolicyKind.Constrained, windows, normalizedPlatforms);
        }
        var minSeries = AcadVersionDecoder.ParseUsableSeriesOrUnCapped(minVersion);
        var maxSeries = AcadVersionDecoder.ParseUsableSeriesOrUnCapped(maxVersion);
        if (minSeries == null && maxSeries == null)
            return new AcadCompatibility(AcadVersionPolicyKind.Any, Array.Empty<AcadCompatibilityWindow>(), normalizedPlatforms);
        // One window with a null AcadVersion. A null bound means that side is open in Evaluate.
        return new AcadCompatibility(
            AcadVersionPolicyKind.RequiresCompatibility,
            new[]
            {
                new AcadCompatibilityWindow(
                    null,
                    minSeries == null ? null : FormatSeries(minSeries.Value),
                    maxSeries == null ? null : FormatSeries(maxSeries.Value)),
            },
            normalizedPlatforms);
    }

    /// <summary>
    /// The checks run in a fixed order: policy, installed version, window match, then platform. A
    /// version outside every window is Incompatible whatever the platform is.
    /// </summary>
    internal static AcadCompatibilityResult Evaluate(AcadCompatibility? compatibility, string? acadVersion, string? platformVersion)
    {
        if (compatibility is null || compatibility.Policy == AcadVersionPolicyKind.Any)
            return AcadCompatibilityResult.Unrestricted;
        var installed = AcadVersionDecoder.ParseUsableSeriesOrUnCapped(acadVersion);
        // An installed version that cannot be parsed is reported as Unrestricted, not
        // Incompatible.
        if (installed == null)
            return AcadCompatibilityResult.Unrestricted;
        var installedSeries = installed.Value;
        // Both bounds are inclusive, and a null or unparseable bound does not restrict. For
        // example, installed (24,2) with the window R24.0–R24.3 matches, because (24,0) ≤ (24,2) ≤
        // (24,3).
        if (!compatibility.AcadRuntimes.Any(window =>
            {
                var min = AcadVersionDecoder.ParseUsableSeriesOrUnCapped(window.EffectiveMin);
                if (min is { } minimum && installedSeries.CompareTo(minimum) < 0)
                    return false;
                var max = AcadVersionDecoder.ParseUsableSeriesOrUnCapped(window.EffectiveMax);
                return max is not { } maximum || installedSeries.CompareTo(maximum) <= 0;
            }))
            return AcadCompatibilityResult.Incompatible;
        // A non-empty platform string other than the literal AutoCAD id, checked against a list
        // holding only AutoCAD, skips the platform match.
        if (ShouldTreatAsProductMarketingVersion(compatibility.SupportedPlatforms, platformVersion))
            return AcadCompatibilityResult.Unrestricted;
        if (platformVersion != null && !IsAcadSupported(compatibility.SupportedPlatforms, platformVersion))
            return AcadCompatibilityResult.Incompatible;
        // Only a Constrained policy with a matched, non-null platform reaches Compatible.
        if (platformVersion == null || compatibility.Policy == AcadVersionPolicyKind.RequiresCompatibility)
            return AcadCompatibilityResult.Unverified;
        return AcadCompatibilityResult.Compatible;
    }

    /// <summary>
    /// The platform list counts as AutoCAD-only after blanks are removed and trimmed duplicates are
    /// merged ignoring case. For example, "AutoCAD" and " autocad " count as one entry.
    /// </summary>
    internal static bool ShouldTreatAsProductMarketingVersion(IEnumerable<string> platforms, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw.Trim(), PlatformIdAcad, StringComparison.OrdinalIgnoreCase))
            return false;
        var normalizedPlatforms = platforms
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return normalizedPlatforms.Count == 1
               && string.Equals(normalizedPlatforms[0], PlatformIdAcad, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsAcadSupported(IEnumerable<string>? platforms, string? platformVersion)
    {
        return PlatformCompatibilityMatcher.Matches(platforms, platformVersion);
    }

    private static IReadOnlyList<string> NormalizePlatforms(IEnumerable<string>? platforms)
    {
        var normalized = platforms?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Defaulting to AutoCAD means a record built by Normalize never has an empty platform
        // list.
        if (normalized is null || normalized.Count <= 0)
            return new[] { PlatformIdAcad };
        return normalized;
    }

    /// <summary>
    /// On equal series the first argument is returned.
    /// </summary>
    private static (int Major, int Minor) LaterSeries((int Major, int Minor) first, (int Major, int Minor) second)
    {
        return first.CompareTo(second) < 0 ? second : first;
    }

    private static (int Major, int Minor) EarlierSeries((int Major, int Minor) first, (int Major, int Minor) second)
    {
        return first.CompareTo(second) > 0 ? second : first;
    }

    /// <summary>
    /// For example, (24,1) becomes "R24.1".
    /// </summary>
    private static string FormatSeries((int Major, int Minor) series)
    {
        return $"R{series.Major}.{series.Minor}";
    }
}
