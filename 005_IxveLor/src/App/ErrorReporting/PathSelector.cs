using System;

namespace App.ErrorReporting
{
    /// <summary>Chooses one of several candidate paths and compares paths.</summary>
    internal static class PathSelector
    {
        public const int Primary = 0;
        public const int Secondary = 1;
        public const int Reserved = 2;
        public const int Fallback = 3;
        public const int Tertiary = 4;

        /// <summary>Returns the path for <paramref name="selection"/>; unknown selections use the fallback path.</summary>
        public static string SelectPath(int selection, string fallbackPath, string secondaryPath, string primaryPath, string tertiaryPath)
        {
            // Reserved (2) has no own case and, like any unknown number, yields the fallback path.
            return selection switch
            {
                Primary => primaryPath,
                Secondary => secondaryPath,
                Fallback => fallbackPath,
                Tertiary => tertiaryPath,
                _ => fallbackPath,
            };
        }

        /// <summary>Path-trim + case-insensitive compare.</summary>
        public static bool PathsEqual(string? pathA, string? pathB)
        {
            // Only trailing '/' is trimmed, not '\'; two nulls compare equal, and a null never
            // equals an empty string.
            return string.Equals(
                pathA?.TrimEnd('/'),
                pathB?.TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
