using static System.Environment;
using System.IO;

namespace IxveLor.Infrastructure.Installation.Attempts;

/// <summary>The folder's path before it leaves the machine.</summary>
public static class InstallAttemptFolder
{
    /// <summary>
    /// Only paths directly inside this subfolder of a known root keep their root alias.
    /// </summary>
    private const string PluginsSubpath = @"Autodesk\ApplicationPlugins";

    /// <summary>
    /// Order matters because the first match wins; each prefix stands in for a user-specific root
    /// so no real path is sent.
    /// </summary>
    private static readonly (SpecialFolder Folder, string Prefix)[] Roots =
    {
        (SpecialFolder.CommonApplicationData, "%APPDATA%_MACHINE"),
        (SpecialFolder.ApplicationData,       "%APPDATA%"),
        (SpecialFolder.ProgramFiles,          "%ProgramFiles%"),
        (SpecialFolder.ProgramFilesX86,       "%ProgramFiles(x86)%"),
    };

    /// <summary>Aliases against this machine's roots. Null-safe.</summary>
    public static string? Alias(string? path) => Alias(
        path,
        Roots.Select(r => (Path.Combine(
                                GetFolderPath(r.Folder),
                                PluginsSubpath),
                           r.Prefix + @"\" + PluginsSubpath)));

    /// <summary>
    /// Aliases <paramref name="path"/> against the given (Plugins folder, prefix) pairs, first match
    /// wins. A null or blank path yields null; a path whose parent matches no root keeps only its
    /// leaf under the fallback prefix.
    /// </summary>
    public static string? Alias(string? path, IEnumerable<(string Plugins, string Prefix)> roots)
    {
        // A null root list is a caller error, unlike a null path, which is a normal empty result.
        ArgumentNullException.ThrowIfNull(roots);

        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Trailing separators are removed first so "X\Plug\" and "X\Plug" yield the same leaf and
        // parent.
        var trimmed = path.TrimEnd('\\', '/');
        var leaf    = Path.GetFileName(trimmed);

        // A root path like "C:\" has no directory name; empty then matches no root and falls back.
        var parent = Path.GetDirectoryName(trimmed) ?? string.Empty;
        foreach (var (plugins, prefix) in roots)
        {
            // GetFolderPath can return empty for a folder the machine lacks; such a root is
            // skipped.
            if (string.IsNullOrEmpty(plugins))
            {
                continue;
            }

            // Case-insensitive to match Windows path semantics; both sides are trimmed so a
            // trailing slash on either does not break the match.
            if (string.Equals(
                    parent.TrimEnd('\\', '/'),
                    plugins.TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
            {
                return prefix + @"\" + leaf;
            }
        }

        // Unmatched paths keep only the leaf, so a folder under an unknown location still reveals
        // nothing above it.
        return @"%ProgramData%\" + leaf;
    }
}
