using System;
using System.Collections.Generic;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>The installed panel version: the uninstall entry's own <see cref="InstalledProgram.DisplayVersion"/> when exactly one program in the registry names this panel directory, otherwise none with a reason.</summary>
public static class InstalledPanelVersionResolver
{
    /// <param name="fallbackReason">Why no version is shown, for the log: <c>programs registry unreadable</c>, <c>no program installed here</c>, <c>{n} programs installed here</c>, a missing version, or <c>no usable version in "{text}"</c>.</param>
    public static string Resolve(IReadOnlyList<InstalledProgram> programs, string panelDirectory, out string fallbackReason)
    {
        var reading = OwnInstallationLookup.Resolve(programs, panelDirectory);
        switch (reading.Outcome)
        {
            case OwnInstallationOutcome.RegistryNotRead:
                fallbackReason = "programs registry unreadable";
                return null;
            case OwnInstallationOutcome.NotInstalledHere:
                fallbackReason = "no program installed here";
                return null;
            // Ambiguous means more than one program names this directory; the count is recomputed
            // only for the log text.
            case OwnInstallationOutcome.Ambiguous:
                fallbackReason = $"{OwnInstallationLookup.CountAt(programs, panelDirectory)} programs installed here";
                return null;
        }

        // The null check on Program covers any other outcome that arrives without a program.
        var raw = reading.Program?.DisplayVersion;
        if (string.IsNullOrWhiteSpace(raw))
        {
            fallbackReason = "no version written on the uninstall entry";
            return null;
        }

        // Parsing only validates; the untrimmed raw string is what gets returned, so the surface
        // shows exactly what the entry declared.
        if (!Version.TryParse(raw.Trim(), out _))
        {
            // The surface shows what the machine declared — never a fabricated number.
            fallbackReason = $"no usable version in \"{raw}\"";
            return null;
        }

        fallbackReason = null;
        return raw;
    }
}
