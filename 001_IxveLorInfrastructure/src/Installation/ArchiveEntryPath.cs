using System;
using System.IO;

namespace IxveLor.Infrastructure.Installation
{
    /// <summary>
    /// Zip entry path confinement: an archive entry's full name must be
    /// relative and must stay inside the extraction root - rooted paths and
    /// ".." escapes are hostile input, never written.
    /// </summary>
    public static class ArchiveEntryPath
    {
        /// <summary>
        /// Validate <paramref name="entryPath"/> (a zip entry's '/'-separated
        /// full name) against <paramref name="destinationRoot"/> (absolute or
        /// relative; resolved fully either way). The rooted check happens on
        /// the raw entry text first - a virtual POSIX path must be refused on
        /// any host, where Path.GetFullPath would otherwise treat it as a
        /// relative name resting under the root. Returns the confined
        /// destination on success, null when the name is hostile.
        /// </summary>
        public static string ResolveInside(string destinationRoot, string entryPath)
        {
            ArgumentNullException.ThrowIfNull(destinationRoot, nameof(destinationRoot));
            ArgumentNullException.ThrowIfNull(entryPath, nameof(entryPath));

            if (entryPath.Length == 0) return null;
            // Rooted names are refused before GetFullPath, which would otherwise accept some of
            // them as a path below the root.
            if (Path.IsPathRooted(entryPath)) return null;

            var root = Path.GetFullPath(destinationRoot);
            // The trailing separator stops a sibling such as "root2" passing a prefix test against
            // "root".
            var rootPrefix = root.EndsWith(Path.DirectorySeparatorChar)
                ? root
                : root + Path.DirectorySeparatorChar;

            string destination;
            try
            {
                destination = Path.GetFullPath(Path.Combine(
                    root, entryPath.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch (ArgumentException)
            {
                return null;
            }
            // Too long, drive-qualified ("e:evil.dll"), or otherwise hostile
            // without being rooted: refused like any other escape.
            catch (PathTooLongException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }

            // The comparison ignores case, so a name differing from the root only in case counts
            // as inside.
            return destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                ? destination
                : null;
        }
    }
}
