/*
 * Shortens stack-trace text and build numbers for error reports. TrimStackTrace splits the trace
 * into lines, passes each through CleanFrame, and joins at most MaxStackFrames surviving frames
 * with a StringTable separator. ToMajorMinorVersion keeps the first two dot-separated parts of a
 * build.
 */
using System;
using System.Linq;
using fa;

namespace App.ErrorReporting
{
    /// <summary>Shortens diagnostic text (stack traces, build numbers) for error reports.</summary>
    internal static class DiagnosticText
    {
        internal const int MaxStackFrames = 5;

        /// <summary>Keeps the first <see cref="MaxStackFrames"/> non-empty frames, reduced to their method names.</summary>
        internal static string TrimStackTrace(string stackTrace)
        {
            if (string.IsNullOrWhiteSpace(stackTrace))
            {
                return string.Empty;
            }

            // Splitting on '\n' and stripping a trailing '\r' handles both line-ending styles.
            // Blank lines and frames that clean down to empty are dropped before Take counts them.
            var frames = stackTrace.Split('\n')
                .Select(line => line.Trim().TrimEnd('\r'))
                .Where(line => line.Length > 0)
                .Select(CleanFrame)
                .Where(frame => frame.Length > 0)
                .Take(MaxStackFrames);

            return string.Join(StringTable.CB(), frames);
        }

        private static string CleanFrame(string line)
        {
            var frame = line;
            if (frame.StartsWith(StringTable.Cb(), StringComparison.Ordinal))
            {
                frame = frame.Substring(3);
            }

            var inIndex = frame.IndexOf(StringTable.CC(), StringComparison.Ordinal);
            // The cut happens only when the marker is past index 0, so a frame that starts with it
            // stays whole.
            if (inIndex > 0)
            {
                frame = frame.Substring(0, inIndex);
            }

            var lineIndex = frame.IndexOf(StringTable.Cc(), StringComparison.Ordinal);
            if (lineIndex > 0)
            {
                frame = frame.Substring(0, lineIndex);
            }

            // For example, "Foo.Bar(Int32 x)" becomes "Foo.Bar".
            var parenIndex = frame.IndexOf('(');
            if (parenIndex > 0)
            {
                frame = frame.Substring(0, parenIndex);
            }

            return frame.Trim();
        }

        /// <summary>Reduces a build number to its first two parts.</summary>
        internal static string ToMajorMinorVersion(string build)
        {
            if (string.IsNullOrWhiteSpace(build))
            {
                return string.Empty;
            }

            var parts = build.Split('.');
            if (parts.Length < 2)
            {
                return build;
            }

            return parts[0] + StringTable.CD() + parts[1];
        }
    }
}
