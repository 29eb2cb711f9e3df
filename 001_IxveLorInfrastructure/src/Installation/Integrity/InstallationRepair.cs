using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>Starts the repair: only with a known product code and no AutoCAD process alive, never a repair under a host that holds the files. What actually happened is known only afterwards, from the exit code (<see cref="Interpret"/>).</summary>
public sealed partial class InstallationRepair
{
    private const int SuccessExitCode = 0;

    /// <summary><c>ERROR_SUCCESS_REBOOT_REQUIRED</c>: the repair is done, the participant's session is still on the old libraries.</summary>
    private const int SuggestsRestartExitCode = 3010;

    /// <summary>
    /// 1223 and 1602 both map to a declined elevation, so the participant hears the same sentence
    /// whether the prompt or the installer was cancelled.
    /// </summary>
    private const int UserDeclinedExitCode = 1223;
    private const int OperationCanceledExitCode = 1602;
    private const int SourceResolutionExitCode = 1706;

    private readonly IMsiRepairRunner _runner;
    private readonly Func<bool> _autoCadRunning;

    public InstallationRepair(IMsiRepairRunner runner, Func<bool> autoCadRunning)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _autoCadRunning = autoCadRunning ?? throw new ArgumentNullException(nameof(autoCadRunning));
    }

    /// <summary>Starts the repair when the conditions hold; returns immediately either way — the repair's result arrives later.</summary>
    /// <param name="packagePath">The package the repair runs from, or null.</param>
    public InstallationRepairOutcome Start(Guid productCode, string packagePath = null)
    {
        // An empty product code means the repair entry was not resolved; no process is started for
        // it.
        if (productCode == Guid.Empty)
        {
            return InstallationRepairOutcome.NotAttempted;
        }

        // Checked at the moment of starting, not cached, because the host may have started or
        // exited since the report was built.
        if (_autoCadRunning())
        {
            return InstallationRepairOutcome.BlockedAutoCadRunning;
        }

        // Started means only that the helper was spawned; its exit code is judged later through
        // Interpret.
        return _runner.Start(productCode, packagePath)
            ? InstallationRepairOutcome.Started
            : InstallationRepairOutcome.NotAttempted;
    }

    /// <summary><c>null</c> = the process could not be awaited; UAC declined surfaces as <c>Win32Exception</c> 1223 at <see cref="Process.Start()"/>, inside the runner.</summary>
    public static InstallationRepairOutcome Interpret(int? exitCode) => exitCode switch
    {
        SuccessExitCode => InstallationRepairOutcome.Repaired,
        SuggestsRestartExitCode => InstallationRepairOutcome.RepairedRestartRequired,
        UserDeclinedExitCode => InstallationRepairOutcome.DeclinedElevation,
        OperationCanceledExitCode => InstallationRepairOutcome.DeclinedElevation,
        SourceResolutionExitCode => InstallationRepairOutcome.SourceMissing,
        null => InstallationRepairOutcome.NotAttempted,
        _ => InstallationRepairOutcome.Failed,
    };
}
