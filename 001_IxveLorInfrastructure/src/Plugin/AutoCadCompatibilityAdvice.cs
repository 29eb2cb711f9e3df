using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>One AutoCAD host's compatibility verdict, with the host identity it was evaluated
/// against so a mixed-version installation can report each product separately.</summary>
public sealed record AutoCadHostCompatibility(
    string ReleaseCode,
    string ProductName,
    AutoCadCompatibilityVerdict Verdict,
    bool StudioClaimOnly);

/// <summary>Evaluates AutoCAD host compatibility by delegating to the shared compatibility
/// rules, so a missing block or an unreadable host release gets the same Unknown
/// default as every other caller of those rules.</summary>
public static class AutoCadCompatibilityAdvice
{
    /// <summary>Evaluates one host: the shared rules applied to this host's AutoCAD
    /// release code and platform token.</summary>
    public static AutoCadCompatibilityVerdict Evaluate(AutoCadCompatibilityDto? compatibility, string hostReleaseCode, string hostPlatformToken)
        => CompatibilityRules.Evaluate(ToShared(compatibility), hostReleaseCode, hostPlatformToken);

    /// <summary>Evaluates the block against every installed AutoCAD host - AutoCAD
    /// releases can coexist, each with its own supported range. Returns one entry per
    /// host, in discovery order, carrying the host identity alongside its verdict.</summary>
    public static IReadOnlyList<AutoCadHostCompatibility> EvaluateAll(
        AutoCadCompatibilityDto? compatibility,
        IEnumerable<AutoCadHostInfo> hosts)
    {
        // Rejects a null host list at once; a null compatibility block is allowed and maps to the
        // Unknown default below.
        ArgumentNullException.ThrowIfNull(hosts);
        var shared = ToShared(compatibility);
        // Computed once because the claim flag depends only on the block, so every host entry
        // carries the same value.
        var studioClaimOnly = shared.EffectiveState() == CompatibilityRules.State.StudioOnly;
        return hosts
            .Select(h => new AutoCadHostCompatibility(
                h.ReleaseCode,
                h.ProductName,
                CompatibilityRules.Evaluate(shared, h.ReleaseCode, h.PlatformToken),
                studioClaimOnly))
            .ToList();
    }

    /// <summary>Evaluates every installed AutoCAD host against the product manifests
    /// actually installed on the machine. A host some installed entry builds for is
    /// Supported; a host whose platform the installed entries declare, and which an entry
    /// would cover as plain AutoCAD, is Unknown; otherwise it is NotSupported.</summary>
    public static IReadOnlyList<AutoCadHostCompatibility> EvaluateInstalledManifest(
        IReadOnlyList<ManifestEntryInfo> entries,
        IEnumerable<AutoCadHostInfo> hosts)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(hosts);
        // Platforms from all entries are pooled, so a platform declared by any one entry counts
        // for every host.
        var declaredPlatforms = entries.SelectMany(e => e.Platforms).ToList();
        return hosts.Select(h => new AutoCadHostCompatibility(
                h.ReleaseCode,
                h.ProductName,
                EvaluateInstalledOnHost(entries, declaredPlatforms, h),
                false))
            .ToList();
    }

    private static AutoCadCompatibilityVerdict EvaluateInstalledOnHost(
        IReadOnlyList<ManifestEntryInfo> entries,
        IReadOnlyList<string> declaredPlatforms,
        AutoCadHostInfo host)
    {
        // No entries at all says nothing about which AutoCAD builds the product ships.
        if (entries.Count == 0)
            return AutoCadCompatibilityVerdict.Unknown;
        // A direct match on the host's own platform wins before any fallback is tried.
        if (entries.Any(e => EnvironmentSnapshotCollector.EntryCoversHost(e, host)))
            return AutoCadCompatibilityVerdict.Supported;
        if (CompatibilityRules.DeclaresPlatform(declaredPlatforms, host.PlatformToken))
        {
            // Re-checks the same release as plain AutoCAD. When a declared platform only lacks a
            // dedicated build, the verdict becomes Unknown rather than NotSupported.
            var asAutoCad = new AutoCadHostInfo { ReleaseCode = host.ReleaseCode, ProductName = host.ProductName, PlatformToken = "AutoCAD" };
            if (entries.Any(e => EnvironmentSnapshotCollector.EntryCoversHost(e, asAutoCad)))
                return AutoCadCompatibilityVerdict.Unknown;
        }
        // Reached when the host's platform is not declared, or no entry covers the release even as
        // plain AutoCAD.
        return AutoCadCompatibilityVerdict.NotSupported;
    }

    private static CompatibilityRules.Block ToShared(AutoCadCompatibilityDto? dto)
    {
        // A missing block keeps Unknown state, no ranges and the plain "AutoCAD" platform,
        // matching the shared rules' default.
        if (dto is null)
            return new CompatibilityRules.Block(
                CompatibilityRules.State.Unknown,
                Array.Empty<CompatibilityRules.SeriesRange>(),
                new[] { "AutoCAD" });

        // Null ranges become an empty list, so the shared rules never see null.
        var ranges = (dto.Ranges ?? new List<AutoCadSeriesRangeDto>())
            .Select(r => new CompatibilityRules.SeriesRange(r.Framework, r.SeriesMin, r.SeriesMax))
            .ToList();
        // An empty or null platform list is treated as plain AutoCAD, the same as a missing block.
        var platforms = dto.Platforms is { Count: > 0 } ? dto.Platforms : new List<string> { "AutoCAD" };
        return new CompatibilityRules.Block(CompatibilityRules.ParseState(dto.State), ranges, platforms);
    }
}

/// <summary>Which .NET runtime an AutoCAD release loads add-in assemblies under.
/// Independent of the supported series band, because a release can sit inside a
/// supported band without sharing the add-in's .NET runtime.</summary>
public static class AutoCadRuntimeSeriesAdvice
{
    /// <summary>True if a series assembly built for <paramref name="framework"/>
    /// (folder names such as `net48` / `net8.0-windows`) loads on an AutoCAD release
    /// in <paramref name="series"/>, as decided by the shared runtime series rules.</summary>
    public static bool Reaches(string framework, string series)
        => RuntimeSeries.Reaches(framework, series);

    /// <summary>True if both frameworks resolve to the same known runtime.</summary>
    public static bool SameRuntime(string framework, string otherFramework)
    {
        // A framework with no known runtime never matches, even when both sides are unknown.
        var runtime = RuntimeSeries.RuntimeOf(framework);
        return runtime is not null && string.Equals(runtime, RuntimeSeries.RuntimeOf(otherFramework), StringComparison.Ordinal);
    }

    /// <summary>The series tokens in <paramref name="versions"/> that lie within
    /// <paramref name="seriesMin"/>..<paramref name="seriesMax"/> and whose known .NET
    /// runtime differs from <paramref name="framework"/>, distinct and in series order.
    /// Empty when either bound cannot be parsed; releases without a runtime identity
    /// are skipped.</summary>
    public static IReadOnlyList<string> NonNativeSeries(
        string framework,
        string? seriesMin,
        string? seriesMax,
        IEnumerable<(string Series, string? NetRuntimeFramework)> versions)
    {
        ArgumentNullException.ThrowIfNull(versions);
        var min = RuntimeSeries.ParseSeries(seriesMin);
        var max = RuntimeSeries.ParseSeries(seriesMax);
        // One unparseable bound makes the whole range meaningless, so nothing is reported instead
        // of guessing an open end.
        if (min is null || max is null)
            return Array.Empty<string>();
        // Versions whose runtime is blank are dropped rather than reported as mismatched. Order
        // follows the parsed series, not the text.
        return versions
            .Where(v => RuntimeSeries.ParseSeries(v.Series) is { } s && s.CompareTo(min.Value) >= 0 && s.CompareTo(max.Value) <= 0)
            .Where(v => !string.IsNullOrWhiteSpace(v.NetRuntimeFramework) && !SameRuntime(framework, v.NetRuntimeFramework!))
            .Select(v => v.Series)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => RuntimeSeries.ParseSeries(s))
            .ToList();
    }
}
