using System;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>
/// Outcome of one full installation inspection: the integrity report plus, when our own
/// installation was found among the registered programs, its ProductCode
/// (<see cref="Guid.Empty"/> otherwise).
/// </summary>
public sealed record InstallationInspection(
    InstallationIntegrityReport Report,
    Guid RepairProductCode);

/// <summary>
/// Combines <see cref="InstallationIntegrityChecker"/> with <see cref="OwnInstallationLookup"/> into
/// an <see cref="InstallationInspection"/>.
/// </summary>
public static class InstallationInspector
{
    public static InstallationInspection Inspect(IxveLor.Infrastructure.Logging.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        WindowsInstallationIntegrityEnvironment environment = new(logger);

        InstallationIntegrityReport report = new InstallationIntegrityChecker(environment).Check();

        // The report is logged before the lookup, so it is recorded whatever the lookup returns.
        logger.Info(InstallationIntegrityLog.Describe(report));

        // The lookup reuses the same environment instance, so it matches against the registered
        // programs and panel folder gathered during this check.
        OwnInstallationResult product = OwnInstallationLookup.Resolve(
            environment.OurInstalledPrograms, environment.PanelDirectory);

        // Only a Found outcome with a non-null Program yields a code; any other outcome leaves
        // Guid.Empty, which callers read as "no repair target".
        Guid repairProductCode = product.Outcome == OwnInstallationOutcome.Found
            && product.Program is { } installed
                ? installed.ProductCode
                : Guid.Empty;

        return new InstallationInspection(report, repairProductCode);
    }
}
