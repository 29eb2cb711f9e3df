/*
 * Works out which assembly in an add-in bundle serves which AutoCAD release series, starting from
 * a flat list of file paths. Resolve groups the paths by folder, looks up one folder per series in
 * SeriesAliases order, picks an assembly inside it, shortens each range where a later bound series
 * begins, and clamps the result to the declared range. ResolveSingleAssembly covers bundles
 * without series folders by checking two fixed folders in turn. Series strings compare as major
 * and minor numbers once a leading R is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// One assembly bound to an AutoCAD release series: the folder it was found in,
/// the canonical series, its bundle-relative path and the series range it serves.
/// </summary>
internal sealed record SeriesBinding(
    string FolderName,
    string Series,
    string RelativePath,
    string MinSeries,
    string MaxSeries);

/// <summary>
/// The bindings found in a bundle, plus the series folders that hold no usable assembly.
/// </summary>
internal sealed record SeriesLayout(
    IReadOnlyList<SeriesBinding> Bindings,
    IReadOnlyList<string> FoldersWithoutAssembly);

/// <summary>
/// Maps the file list of an add-in bundle to the AutoCAD release series each
/// of its assemblies serves.
/// </summary>
internal static class AutoCadSeriesLayout
{
    /// <summary>
    /// Resolve walks these entries in order, and each bound entry shortens the ranges of the bound
    /// entries before it, so the order of the entries decides which assembly serves an overlapping
    /// series.
    /// </summary>
    private static readonly (string[] Aliases, string Series)[] SeriesAliases =
    {
        (new[] { abp.boy.H(), abp.boy.T(), abp.boy.t(), abp.boy.U(), abp.boy.u(), abp.boy.V(), abp.boy.v(), abp.boy.W() }, abp.boy.H()),
        (new[] { abp.boy.i(), abp.boy.w(), abp.boy.X(), abp.boy.x(), abp.boy.Y(), abp.boy.y(), abp.boy.Z() }, abp.boy.i()),
        (new[] { abp.boy.K(), abp.boy.z(), abp.boy.aA(), abp.boy.aa() }, abp.boy.K()),
    };

    /// <summary>Every folder alias of every known series.</summary>
    internal static IEnumerable<string> AllAliases => SeriesAliases.SelectMany(static entry => entry.Aliases);

    /// <summary>Returns the canonical series for a folder alias, or null when it names none.</summary>
    internal static string? SeriesForAlias(string alias)
    {
        foreach (var (aliases, series) in SeriesAliases)
        {
            // Aliases match without regard to case, and the first entry holding the alias wins.
            if (aliases.Contains(alias, StringComparer.OrdinalIgnoreCase))
            {
                return series;
            }
        }

        return null;
    }

    /// <summary>
    /// Binds one assembly to every series whose folder is present, narrowing each
    /// range so that later series take over where they start, and keeping it within
    /// the declared range.
    /// </summary>
    internal static SeriesLayout Resolve(IEnumerable<string> files, string? preferredName, string? declaredMin, string? declaredMax)
    {
        ArgumentNullException.ThrowIfNull(files);

        var folders = GroupByFolder(files);
        // Folders are sorted by depth, with the root at 0 and "a/b" at 2, and then by ordinal
        // name, so FindSeriesFolder takes the shallowest match and ties always resolve the same
        // way.
        var orderedFolders = folders.Keys
            .OrderBy(static folder => folder.Length == 0 ? 0 : folder.Count(static c => c == '/') + 1)
            .ThenBy(static folder => folder, StringComparer.Ordinal)
            .ToList();
        var foldersWithoutAssembly = new List<string>();
        var candidates = new List<(string Min, string Max, string Series, string? Folder, string? File)>();

        // One candidate is added for every series, bound or not, so the later loop can compare
        // each one only with the series that follow it.
        foreach (var (aliases, series) in SeriesAliases)
        {
            var (min, max) = SeriesRange(series);
            var folder = FindSeriesFolder(folders, orderedFolders, aliases);
            string? file = null;
            if (folder != null)
            {
                file = PickAssembly(folders[folder], preferredName);
                // FindSeriesFolder only returns folders that hold an assembly, so a null here
                // means PickAssembly could not choose among several.
                if (file == null)
                {
                    foldersWithoutAssembly.Add(folder);
                }
            }

            candidates.Add((min, max, series, folder, file));
        }

        var bindings = new List<SeriesBinding>();
        for (var index = 0; index < candidates.Count; index++)
        {
            var (min, max, series, folder, file) = candidates[index];
            if (folder == null || file == null)
            {
                continue;
            }

            // Each bound later series that starts at or below the current max pulls the max down
            // to just before its own start: max R24.3 and a later min of R24.2 give R24.1.
            foreach (var later in candidates.Skip(index + 1).Where(static c => c.Folder != null && c.File != null))
            {
                if (CompareSeries(later.Min, max) <= 0)
                {
                    max = PreviousSeries(later.Min);
                }
            }

            // When a later series starts at or before this one's min, nothing is left of the range
            // and the series is dropped.
            if (CompareSeries(min, max) > 0)
            {
                continue;
            }

            // Clamp returns nulls when the declared bounds leave no overlap, and no binding is
            // made.
            var (clampedMin, clampedMax) = Clamp(min, max, declaredMin, declaredMax);
            if (clampedMin != null && clampedMax != null)
            {
                bindings.Add(new SeriesBinding(
                    LastSegment(folder),
                    series,
                    folder.Length == 0 ? file : folder + abp.boy.b() + file,
                    clampedMin,
                    clampedMax));
            }
        }

        return new SeriesLayout(bindings, foldersWithoutAssembly);
    }

    /// <summary>
    /// Finds the assembly of a bundle without series folders. Ambiguous is true
    /// when a folder holds assemblies but none can be chosen.
    /// </summary>
    internal static (string? Path, bool Ambiguous) ResolveSingleAssembly(IEnumerable<string> files, string? preferredName)
    {
        ArgumentNullException.ThrowIfNull(files);

        var folders = GroupByFolder(files);
        // The two folders are tried in this order, and the first one holding any assembly decides
        // the result, even when it cannot pick one; the second is then not tried.
        foreach (var folder in new[] { abp.boy.p(), string.Empty })
        {
            if (folders.TryGetValue(folder, out var names) && HasAssembly(names))
            {
                var file = PickAssembly(names, preferredName);
                if (file == null)
                {
                    return (null, true);
                }

                return (folder.Length == 0 ? file : folder + abp.boy.b() + file, false);
            }
        }

        return (null, false);
    }

    private static Dictionary<string, List<string>> GroupByFolder(IEnumerable<string> files)
    {
        // The keys ignore case, so folders whose names differ only in case are merged into one
        // list.
        var folders = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var path = NormalizePath(file);
            // Empty entries and entries ending with abp.boy.b() carry no file name and are
            // skipped.
            if (path.Length == 0 || path.EndsWith(abp.boy.b(), StringComparison.Ordinal))
            {
                continue;
            }

            // A path with no slash has slash -1, so it lands under the empty root key with its
            // whole text as the name.
            var slash = path.LastIndexOf('/');
            var folder = slash < 0 ? string.Empty : path.Substring(0, slash);
            var name = path.Substring(slash + 1);
            if (!folders.TryGetValue(folder, out var names))
            {
                folders[folder] = names = new List<string>();
            }

            names.Add(name);
        }

        return folders;
    }

    /// <summary>True when the path stays relative and never climbs out of the bundle.</summary>
    internal static bool IsSafeRelativePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        var normalized = path.Replace('\\', '/');
        // Any path that begins with abp.boy.b() or holds a colon anywhere is rejected.
        if (normalized.StartsWith(abp.boy.b(), StringComparison.Ordinal) || normalized.Contains(':'))
        {
            return false;
        }

        // The path is accepted only if no segment equals abp.boy.qw().
        return normalized.Split('/').All(static segment => segment != abp.boy.qw());
    }

    /// <summary>Uses forward slashes, trims, and drops leading current-folder markers.</summary>
    internal static string NormalizePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        var normalized = path.Replace('\\', '/').Trim();
        // Each match removes two characters, so a run of repeated prefixes is removed completely.
        while (normalized.StartsWith(abp.boy.q(), StringComparison.Ordinal))
        {
            normalized = normalized.Substring(2);
        }

        return normalized;
    }

    private static string? FindSeriesFolder(Dictionary<string, List<string>> folders, IReadOnlyList<string> orderedFolders, string[] aliases)
    {
        // The first pass wants the exact folder abp.boy.qY() plus an alias; aliases are tried in
        // table order, so an earlier alias wins over a later one.
        foreach (var alias in aliases)
        {
            var folder = orderedFolders.FirstOrDefault(f =>
                string.Equals(f, abp.boy.qY() + alias, StringComparison.OrdinalIgnoreCase)
                && HasAssembly(folders[f]));
            if (folder != null)
            {
                return folder;
            }
        }

        // The fallback accepts any folder whose last segment is an alias, unless it sits inside
        // another series folder.
        foreach (var alias in aliases)
        {
            var folder = orderedFolders.FirstOrDefault(f =>
                string.Equals(LastSegment(f), alias, StringComparison.OrdinalIgnoreCase)
                && !IsInsideSeriesFolder(f, folders)
                && HasAssembly(folders[f]));
            if (folder != null)
            {
                return folder;
            }
        }

        return null;
    }

    private static bool IsInsideSeriesFolder(string folder, Dictionary<string, List<string>> folders)
    {
        var segments = folder.Split('/');
        // The folder's own last segment is skipped; only its ancestors are tested.
        for (var i = 0; i < segments.Length - 1; i++)
        {
            if (string.Equals(segments[i], abp.boy.R(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // An ancestor that is an alias only counts when that ancestor folder holds an assembly
            // itself.
            if (SeriesForAlias(segments[i]) != null)
            {
                var ancestor = string.Join(abp.boy.b(), segments, 0, i + 1);
                if (folders.TryGetValue(ancestor, out var names) && HasAssembly(names))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool HasAssembly(IEnumerable<string> names)
    {
        return names.Any(static name => name.EndsWith(abp.boy.qX(), StringComparison.OrdinalIgnoreCase));
    }

    private static string? PickAssembly(IEnumerable<string> names, string? preferredName)
    {
        // Sorting by ordinal name keeps the choice the same whatever order the file list comes in.
        var assemblies = names
            .Where(static name => name.EndsWith(abp.boy.qX(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(static name => name, StringComparer.Ordinal)
            .ToList();
        if (assemblies.Count == 0)
        {
            return null;
        }

        var wanted = Simplify(preferredName ?? string.Empty);
        // An empty preferred name never matches. Names compare by lower-cased letters and digits
        // only, without the extension, so "My Tool" matches a file named my-tool plus its
        // extension.
        var match = assemblies.FirstOrDefault(name => wanted.Length > 0 && Simplify(WithoutExtension(name)) == wanted);
        if (match != null)
        {
            return match;
        }

        var prefixed = assemblies
            .Where(static name => name.StartsWith(abp.boy.qx(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        // When the preferred name gives no match, exactly one prefixed assembly is chosen; with
        // none or several prefixed, only a folder holding a single assembly still gives a result.
        if (prefixed.Count == 1)
        {
            return prefixed[0];
        }

        return assemblies.Count == 1 ? assemblies[0] : null;
    }

    private static string WithoutExtension(string name)
    {
        var dot = name.LastIndexOf('.');
        return dot >= 0 ? name.Substring(0, dot) : name;
    }

    private static string LastSegment(string folder)
    {
        var slash = folder.LastIndexOf('/');
        return slash >= 0 ? folder.Substring(slash + 1) : folder;
    }

    private static string Simplify(string name)
    {
        return new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    private static (string Min, string Max) SeriesRange(string series)
    {
        if (!AutoCadSeriesRanges.TryGetRange(series, out var min, out var max))
        {
            // A series in SeriesAliases that has no range in AutoCadSeriesRanges throws
            // InvalidOperationException instead of producing a binding.
            throw new InvalidOperationException(abp.boy.r() + series + abp.boy.S());
        }

        return (min, max);
    }

    private static (string? Min, string? Max) Clamp(string low, string high, string? declaredMin, string? declaredMax)
    {
        // A null declared bound leaves that side as it is; range R24.0–R24.3 with declared min
        // R24.2 becomes R24.2–R24.3.
        var min = AtLeast(low, declaredMin);
        var max = AtMost(high, declaredMax);
        if (CompareSeries(min, max) > 0)
        {
            return (null, null);
        }

        return (min, max);
    }

    /// <summary>The series just before the given one.</summary>
    internal static string PreviousSeries(string series)
    {
        var (major, minor) = ParseSeries(series);
        // A minor of 0 or below steps back to the previous major with the suffix abp.boy.s().
        if (minor <= 0)
        {
            return abp.boy.o() + (major - 1) + abp.boy.s();
        }

        // Otherwise the minor drops by one: R24.2 gives major 24 and minor 1, joined with
        // abp.boy.o() and abp.boy.e().
        return abp.boy.o() + major + abp.boy.e() + (minor - 1);
    }

    private static string AtLeast(string value, string? bound)
    {
        return bound != null && CompareSeries(value, bound) < 0 ? bound : value;
    }

    private static string AtMost(string value, string? bound)
    {
        return bound != null && CompareSeries(value, bound) > 0 ? bound : value;
    }

    /// <summary>Compares two series by major, then minor number.</summary>
    internal static int CompareSeries(string left, string right)
    {
        var (leftMajor, leftMinor) = ParseSeries(left);
        var (rightMajor, rightMinor) = ParseSeries(right);
        // Major numbers decide first, and minor numbers only break a tie.
        return leftMajor == rightMajor ? leftMinor.CompareTo(rightMinor) : leftMajor.CompareTo(rightMajor);
    }

    private static (int Major, int Minor) ParseSeries(string series)
    {
        // A leading R or r is trimmed, and missing or unparsable parts become 0 through
        // int.TryParse, so "R25" equals "R25.0"; parts after the second are ignored.
        var parts = series.TrimStart('R', 'r').Split('.');
        int.TryParse(parts.ElementAtOrDefault(0), out var major);
        int.TryParse(parts.ElementAtOrDefault(1), out var minor);
        return (major, minor);
    }
}
