using System;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>Maps a measurement result onto the title key the participant sees and onto whether a repair is offered.</summary>
public static class InstallationIntegrityMessageFactory
{
    public const string HealthyKey = "Integrity_Healthy";
    public const string BrokenKey = "Integrity_Broken";
    public const string IncompleteKey = "Integrity_Incomplete";
    public const string DisabledByHarnessKey = "Integrity_DisabledByHarness";

    public const string PointerMismatchKey = "Integrity_PointerMismatch";

    public const string BrokenNoRepairEntryKey = "Integrity_BrokenNoRepairEntry";

    public const string BrokenNotRepairableKey = "Integrity_BrokenNotRepairable";

    public const string BrokenPartlyRepairableKey = "Integrity_BrokenPartlyRepairable";

    /// <summary>The message for a check the participant asked for: every reading is shown.</summary>
    /// <param name="report">The measurement to announce.</param>
    public static InstallationIntegrityMessage ForExplicitCheck(InstallationIntegrityReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Broken is checked first, so a broken reading wins over a harness switch-off or a missing
        // point in the same report.
        if (report.Broken)
        {
            return WhenBroken(report);
        }

        if (report.DisabledByHarness)
        {
            // The check was asked, but the measurement was switched off: say so instead of reporting healthy.
            return new InstallationIntegrityMessage(DisabledByHarnessKey, OfferRepair: false, ShowToParticipant: true);
        }

        // Healthy here means only "not broken, not switched off, not incomplete"; a report with no
        // findings at all has every point missing and lands on the incomplete notice.
        if (!report.Incomplete)
        {
            return new InstallationIntegrityMessage(HealthyKey, OfferRepair: false, ShowToParticipant: true);
        }

        // Missing is not broken, but the person who asked still gets the notice.
        return new InstallationIntegrityMessage(IncompleteKey, OfferRepair: false, ShowToParticipant: true);
    }

    /// <summary>The natural startup's message: the same wording, shown only when the installation is broken.</summary>
    public static InstallationIntegrityMessage ForSilentStartup(InstallationIntegrityReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The key and the repair offer stay those of the explicit check; only visibility changes,
        // so a startup never speaks about an incomplete or switched-off reading.
        var message = ForExplicitCheck(report) with { ShowToParticipant = report.Broken };

        return message;
    }

    /// <summary>The cases of a broken reading, split by who can repair what broke (<see cref="InstallationOwnership.IsRepairableByInstaller"/>) and by whether the repair entry can be resolved.</summary>
    private static InstallationIntegrityMessage WhenBroken(InstallationIntegrityReport report)
    {
        var anyRepairable = false;
        var anyAdminOnly = false;

        // One admin-only point among repairable ones is enough to turn the title into the
        // not-repairable wording below.
        foreach (var point in report.BrokenPoints)
        {
            if (InstallationOwnership.IsRepairableByInstaller(point))
            {
                anyRepairable = true;
            }
            else
            {
                anyAdminOnly = true;
            }
        }

        var pointerBroken = report.StatusOf(InstallationIntegrityPoint.PanelInstallPathPointer) == InstallationIntegrityStatus.Broken;
        var repairEntryResolvable = RepairEntryResolvable(report);

        // Count == 1 means the pointer is the only broken point, so nothing else would justify a
        // repair prompt.
        if (pointerBroken && !repairEntryResolvable && report.BrokenPoints.Count == 1)
        {
            // The install-path pointer alone, without a repair entry: the cure is a re-install.
            return new InstallationIntegrityMessage(PointerMismatchKey, OfferRepair: false, ShowToParticipant: true);
        }

        // Without a resolvable repair entry the repair cannot start, so the partly repairable
        // wording offers none even though the installer owns some of the broken points.
        if (anyRepairable && pointerBroken && !repairEntryResolvable)
        {
            return new InstallationIntegrityMessage(BrokenPartlyRepairableKey, OfferRepair: false, ShowToParticipant: true);
        }

        // Every broken point is admin-only here: a repair would not fix any of them, so none is
        // offered.
        if (!anyRepairable)
        {
            return new InstallationIntegrityMessage(BrokenNoRepairEntryKey, OfferRepair: false, ShowToParticipant: true);
        }

        // The repair is offered exactly when the repair entry resolves; a NotMeasured or missing
        // reading of that point counts as unresolvable.
        return new InstallationIntegrityMessage(anyAdminOnly ? BrokenNotRepairableKey : BrokenKey, repairEntryResolvable, ShowToParticipant: true);
    }

    /// <summary>Whether the repair entry can be resolved (<see cref="InstallationIntegrityPoint.RepairProductCodeResolvable"/>), judged on the point's own status in the report.</summary>
    private static bool RepairEntryResolvable(InstallationIntegrityReport report) =>
        report.StatusOf(InstallationIntegrityPoint.RepairProductCodeResolvable) == InstallationIntegrityStatus.Ok;
}
