using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Plugin;

namespace IxveLor.AutoCAD.Plugin.Diagnostics;

/// <summary>
/// Wording for the structured-info block of the plugin's information surfaces, and the
/// single place it is assembled, so the surfaces cannot drift apart in the version and
/// supported-host range they show.
/// </summary>
public static class PluginInfoText
{
    /// <summary>
    /// The version line is computed from this assembly's own file and metadata; both supported-host
    /// ends come from one table entry.
    /// </summary>
    public static IReadOnlyList<string> Header(bool hideStage = false)
    {
        Assembly assembly = typeof(PluginInfoText).Assembly;
        var (installedVersion, bundleVersion) = AppVersionInfo.Parse(SeriesFromPath(assembly.Location), assembly);
        return Header(
            AppVersionInfo.FormatDisplay(installedVersion, bundleVersion, hideStage),
            RuntimeInformation.FrameworkDescription,
            StringTable.CY(),
            StringTable.CY());
    }

    /// <summary>
    /// Returns null for an empty location or an unreadable version resource instead of throwing, so
    /// the header still renders.
    /// </summary>
    private static string SeriesFromPath(string location)
    {
        try
        {
            return string.IsNullOrEmpty(location) ? null : FileVersionInfo.GetVersionInfo(location).ProductVersion;
        }
        catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Exactly three lines in fixed order: version, runtime description, supported host range.
    /// </summary>
    public static IReadOnlyList<string> Header(string version, string runtime, string seriesMin, string seriesMax) =>
    [
        StringTable.Cy() + version,
        runtime,
        StringTable.CZ() + AutoCadRange(seriesMin, seriesMax),
    ];

    /// <summary>
    /// The tested host range, collapsed to the single value when both ends of the range
    /// are the same series — no range is claimed for one version.
    /// </summary>
    public static string AutoCadRange(string seriesMin, string seriesMax)
    {
        string low = B3dSeries(seriesMin);
        string high = B3dSeries(seriesMax);
        // Equal ends give one value; otherwise the two ends joined by the separator.
        return low == high ? low : low + StringTable.Cz() + high;
    }

    private static string B3dSeries(string series)
    {
        // A series without a display name, or whose name lacks the expected prefix, is shown as
        // given.
        if (!AutoCadSeries.TryGetDisplayName(series, out string displayName) || !displayName.StartsWith(StringTable.cA(), StringComparison.Ordinal))
        {
            return series;
        }

        // Only the part after the prefix is kept for display.
        return displayName.Substring(StringTable.cA().Length);
    }
}
