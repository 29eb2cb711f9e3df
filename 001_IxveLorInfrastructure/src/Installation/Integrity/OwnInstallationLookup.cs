namespace IxveLor.Infrastructure.Installation.Integrity;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Kurulu programlardan hangisinin bu Panel'in kendi kurulumu olduğunu bulur.
/// </summary>
public static class OwnInstallationLookup
{
    /// <summary>
    /// Programlardan hangisinin Panel'in bulunduğu <paramref name="panelDirectory"/> dizinine kurulu
    /// olduğuna bakar ve açıklanabilir bir <see cref="OwnInstallationResult"/> döndürür.
    /// </summary>
    /// <remarks>
    /// Program listesi okunamadıysa <c>RegistryNotRead</c>, eşleşme yoksa <c>NotInstalledHere</c>, tek
    /// eşleşmede <c>Found</c>, birden çok eşleşmede <c>Ambiguous</c> döner.
    /// </remarks>
    public static OwnInstallationResult Resolve(
        IReadOnlyList<InstalledProgram>? programs,
        string panelDirectory)
    {
        // A null list means the installer records could not be read, which is kept distinct from
        // an empty list so callers can tell "unreadable" from "nothing installed".
        if (programs is null)
        {
            return new OwnInstallationResult(Program: null, OwnInstallationOutcome.RegistryNotRead);
        }

        // Despite the name, matching is exact equality of normalized paths, so a program installed
        // in a subfolder of the panel directory does not count.
        var matches = programs.Where(p => IsPathUnder(p.InstallLocation, panelDirectory)).ToList();

        // Two or more matches return no program at all, so a caller never repairs one of several
        // records by guesswork.
        return matches.Count switch
        {
            0 => new OwnInstallationResult(Program: null, OwnInstallationOutcome.NotInstalledHere),
            1 => new OwnInstallationResult(matches[0], OwnInstallationOutcome.Found),
            _ => new OwnInstallationResult(Program: null, OwnInstallationOutcome.Ambiguous)
        };
    }

    /// <summary>
    /// <paramref name="panelDirectory"/> dizinine kurulu olduğu bildirilen program sayısı; program
    /// listesi okunamadıysa 0.
    /// </summary>
    public static int CountAt(IReadOnlyList<InstalledProgram>? programs, string panelDirectory)
    {
        // An unreadable list counts as zero here, so this count cannot tell "not read" from "none
        // installed"; use Resolve when that matters.
        return programs is null
            ? 0
            : programs.Count(p => IsPathUnder(p.InstallLocation, panelDirectory));
    }

    /// <summary>
    /// <paramref name="candidate"/>, tırnaklar ve sondaki ayraçlar yok sayılarak, bu Panel'in bulunduğu
    /// dizinle aynı yer mi.
    /// </summary>
    private static bool IsPathUnder(string? candidate, string panelDirectory)
    {
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(panelDirectory))
        {
            return false;
        }

        try
        {
            // Quotes and trailing separators are stripped so that "C:\App\" and C:\App compare
            // equal; the comparison ignores case as Windows paths do.
            string candidateFull = System.IO.Path
                .GetFullPath(candidate.Trim().Trim('"'))
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            string panelFull = System.IO.Path
                .GetFullPath(panelDirectory.Trim().Trim('"'))
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            return string.Equals(candidateFull, panelFull, StringComparison.OrdinalIgnoreCase);
        }
#pragma warning disable CA1031 // Geçersiz bir yol değeri eşleşme sayılmaz.
        catch (Exception ex) when (
            ex is ArgumentException
            or NotSupportedException
            or System.IO.PathTooLongException)
        {
            // A malformed install location simply fails to match instead of aborting the whole
            // lookup.
            return false;
        }
#pragma warning restore CA1031
    }
}
