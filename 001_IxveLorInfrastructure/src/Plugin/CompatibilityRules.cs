using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>One AutoCAD host's compatibility verdict. The first four values follow
/// <see cref="CompatibilityRules.Verdict"/>, which <see cref="AutoCadCompatibilityAdvice"/> casts from;
/// the others are the names some callers use for the same verdicts.</summary>
public enum AutoCadCompatibilityVerdict
{
    Unknown = CompatibilityRules.Verdict.Unknown,
    Supported = CompatibilityRules.Verdict.Supported,
    NotSupported = CompatibilityRules.Verdict.NotSupported,
    NotEvaluated = CompatibilityRules.Verdict.NotEvaluated,
    WillWork = Supported,
    NotCompatible = NotSupported,
    Unsupported = NotSupported,
}

/// <summary>The shared compatibility rules: a product's compatibility block (claim state, supported
/// series bands per .NET framework, platforms) judged against one AutoCAD host.</summary>
public static class CompatibilityRules
{
    /// <summary>The claim state of a block: none, claimed by the studio only, or verified.</summary>
    public enum State { Unknown, StudioOnly, Verified }

    public enum Verdict { Unknown, Supported, NotSupported, NotEvaluated }

    public sealed record SeriesRange(string Framework, string? SeriesMin, string? SeriesMax);

    public sealed record Block(State State, IReadOnlyList<SeriesRange> Ranges, IReadOnlyList<string> Platforms);

    /// <summary>The wire state (<c>StudioOnly</c>, <c>studio_only</c>, <c>verified</c>, ...); anything else is Unknown.</summary>
    public static State ParseState(string? state)
        => Enum.TryParse<State>((state ?? string.Empty).Replace("_", string.Empty).Replace("-", string.Empty), ignoreCase: true, out var parsed)
           && Enum.IsDefined(parsed)
            ? parsed
            : State.Unknown;

    /// <summary>A claim with no series band says nothing, so it counts as Unknown.</summary>
    public static State EffectiveState(this Block block)
        => block.Ranges.Count == 0 ? State.Unknown : block.State;

    /// <summary>True when the host's platform is among the declared ones; a host with no platform token
    /// is not ruled out.</summary>
    public static bool DeclaresPlatform(IEnumerable<string> platforms, string? hostPlatformToken)
        => string.IsNullOrWhiteSpace(hostPlatformToken)
           || platforms.Contains(hostPlatformToken, StringComparer.OrdinalIgnoreCase);

    /// <summary>Unknown for a block without a claim or a host release that cannot be read; NotSupported
    /// for an undeclared platform or a release no band covers; otherwise Supported.</summary>
    public static Verdict Evaluate(Block block, string? hostReleaseCode, string? hostPlatformToken)
    {
        ArgumentNullException.ThrowIfNull(block);
        var series = RuntimeSeries.ParseSeries(hostReleaseCode);
        if (block.EffectiveState() == State.Unknown || series is null)
            return Verdict.Unknown;
        if (!DeclaresPlatform(block.Platforms, hostPlatformToken))
            return Verdict.NotSupported;
        return block.Ranges.Any(r => Covers(r, series.Value))
            ? Verdict.Supported
            : Verdict.NotSupported;
    }

    // An unreadable bound leaves that end of the band open; both ends are inclusive.
    private static bool Covers(SeriesRange range, double series)
        => (RuntimeSeries.ParseSeries(range.SeriesMin) is not { } min || series >= min)
           && (RuntimeSeries.ParseSeries(range.SeriesMax) is not { } max || series <= max);
}

/// <summary>Which host series a .NET framework's add-in assemblies load on, read from
/// <see cref="FrameworkRuntimeBands"/>; series on the <see cref="AutoCadSeries"/> axis.</summary>
public static class RuntimeSeries
{
    public static double? ParseSeries(string? series) => AutoCadSeries.Parse(series);

    /// <summary>The runtime a framework folder name loads under (its host band), or null when unknown.</summary>
    public static string? RuntimeOf(string? framework)
        => FrameworkRuntimeBands.TryRuntimeBounds(framework, out var low, out var high) ? low + ".." + high : null;

    /// <summary>True when <paramref name="series"/> lies within the framework's host band.</summary>
    public static bool Reaches(string framework, string series)
        => FrameworkRuntimeBands.TryRuntimeBounds(framework, out var low, out var high)
           && ParseSeries(series) is { } s
           && s >= ParseSeries(low)! && s <= ParseSeries(high)!;
}
