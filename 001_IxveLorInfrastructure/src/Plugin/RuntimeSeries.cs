using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>
/// The runtime series rules over <see cref="FrameworkRuntimeBands"/>: which AutoCAD series a
/// framework's assemblies load on, and which runtime a framework names.
/// </summary>
public static class RuntimeSeries
{
    /// <summary>A series (<c>R24.1</c>) as a comparable number; null when it does not read.</summary>
    public static double? ParseSeries(string? series) => AutoCadSeries.Parse(series);

    /// <summary>The runtime a framework folder name resolves to (its series band); null when unknown.</summary>
    public static string? RuntimeOf(string? framework)
        => FrameworkRuntimeBands.TryRuntimeBounds(framework, out var low, out var high) ? low + "-" + high : null;

    /// <summary>True when the series lies within the framework's runtime band, bounds inclusive.</summary>
    public static bool Reaches(string framework, string series)
        => FrameworkRuntimeBands.TryRuntimeBounds(framework, out var low, out var high)
           && AutoCadSeries.IsAtLeast(series, low) && AutoCadSeries.IsAtLeast(high, series);
}
