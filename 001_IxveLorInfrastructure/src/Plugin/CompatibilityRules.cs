using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>A product's compatibility with one AutoCAD host.</summary>
public enum AutoCadCompatibilityVerdict
{
    Unknown,
    Supported,
    NotSupported
}

/// <summary>
/// The compatibility rules a product card's AutoCAD block is read by: the claim state, the
/// supported series per .NET framework, and the platforms (see <see cref="AutoCadCompatibilityAdvice"/>).
/// </summary>
public static class CompatibilityRules
{
    /// <summary>Who vouches for the block: nobody, only the studio, or the platform's check.</summary>
    public enum State
    {
        Unknown,
        StudioOnly,
        Verified
    }

    public sealed record SeriesRange(string Framework, string SeriesMin, string SeriesMax);

    public sealed record Block(State State, IReadOnlyList<SeriesRange> Ranges, IReadOnlyList<string> Platforms)
    {
        /// <summary>A claim without any series range says nothing about a host, so it counts as Unknown.</summary>
        public State EffectiveState() => Ranges.Count == 0 ? State.Unknown : State;
    }

    /// <summary>The block's state text, any case; anything else is Unknown.</summary>
    public static State ParseState(string? value)
        => Enum.TryParse<State>(value?.Trim(), ignoreCase: true, out var state) && Enum.IsDefined(state) ? state : State.Unknown;

    /// <summary>Whether the declared platforms name the host's platform; a host without a token is plain AutoCAD.</summary>
    public static bool DeclaresPlatform(IReadOnlyList<string> declared, string? platformToken)
        => declared.Contains(string.IsNullOrWhiteSpace(platformToken) ? "AutoCAD" : platformToken, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One host against the block: Unknown for a block that vouches for nothing or a host release
    /// that does not read; NotSupported for an undeclared platform or a release no range covers
    /// (bounds inclusive); Supported otherwise.
    /// </summary>
    public static AutoCadCompatibilityVerdict Evaluate(Block block, string hostReleaseCode, string? hostPlatformToken)
    {
        if (block.EffectiveState() == State.Unknown || AutoCadSeries.Parse(hostReleaseCode) is null)
            return AutoCadCompatibilityVerdict.Unknown;
        if (!DeclaresPlatform(block.Platforms, hostPlatformToken))
            return AutoCadCompatibilityVerdict.NotSupported;
        return block.Ranges.Any(r => AutoCadSeries.IsAtLeast(hostReleaseCode, r.SeriesMin) && AutoCadSeries.IsAtLeast(r.SeriesMax, hostReleaseCode))
            ? AutoCadCompatibilityVerdict.Supported
            : AutoCadCompatibilityVerdict.NotSupported;
    }
}
