using System;
using IxveLor.Infrastructure.Installation.Installers;

namespace IxveLor.Infrastructure.Updates
{
    /// <summary>
    /// Small, pure helpers for update version handling and installer checksum shaping.
    /// Kept dependency-free (no I/O, no UI).
    /// </summary>
    public static class VersionHelper
    {
        /// <summary>
        /// Returns true only when <paramref name="candidate"/> is strictly newer than
        /// <paramref name="current"/>. Never overwrite installed files with an older or
        /// equal version — this is the breaking-change guard for the update flow.
        /// </summary>
        /// <remarks>
        /// Accepts up to four numeric components and an optional leading <c>v</c>/<c>V</c>.
        /// Missing components are treated as 0, so <c>1.0</c> equals <c>1.0.0</c> and is
        /// not strictly newer. A non-parsable version never counts as newer.
        /// </remarks>
        public static bool IsStrictlyNewer(string? candidate, string? current)
        {
            // Null or blank on either side is never newer, so a missing version never triggers an
            // update.
            if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(current))
            {
                return false;
            }

            if (!TryParseVersion(candidate, out var candidateVersion) ||
                !TryParseVersion(current, out var currentVersion))
            {
                return false;
            }

            // Comparison is by System.Version after zero-padding, so "1.0.1" is newer than "1.0",
            // and "1.0" against "1.0.0" is false.
            return candidateVersion > currentVersion;
        }

        /// <summary>
        /// True when the normalized value is a valid SHA-256 hex string.
        /// Thin delegate over the shared, UI-free
        /// <see cref="ChecksumGuard.IsValidSha256Hex(string)"/>; null is false.
        /// </summary>
        public static bool IsValidSha256(string? value)
        {
            if (value is null)
            {
                return false;
            }

            // Normalization runs before validation, so whatever form Normalize accepts also counts
            // as valid.
            return ChecksumGuard.IsValidSha256Hex(ChecksumGuard.Normalize(value));
        }

        /// <summary>
        /// Parses up to four numeric components, stripping leading <c>v</c>/<c>V</c> characters.
        /// Missing components are zero-filled so the comparison stays consistent.
        /// </summary>
        private static bool TryParseVersion(string raw, out Version result)
        {
            result = new Version(0, 0);
            // TrimStart strips every leading v, so "vv1.2" parses as "1.2".
            var stripped = raw.TrimStart('v', 'V');
            if (stripped.Length == 0)
            {
                return false;
            }

            var parts = stripped.Split('.');
            // More than four parts is rejected because System.Version holds at most four
            // components.
            if (parts.Length > 4)
            {
                return false;
            }

            // Zero-fill to four components so "1.0" and "1.0.0" compare consistently.
            var padded = stripped;
            for (var i = parts.Length; i < 4; i++)
            {
                padded += ".0";
            }

            if (!Version.TryParse(padded, out var parsed))
            {
                return false;
            }

            result = parsed;
            return true;
        }
    }
}
