/*
 * Holds two constant release strings that share one value.
 */
#pragma warning disable

namespace App.ErrorReporting;
internal static class VersionInfo
{
    public const string ReleaseTag = "R26.0";
    public const string ReleaseLabel = "R26.0";
}

#pragma warning restore
