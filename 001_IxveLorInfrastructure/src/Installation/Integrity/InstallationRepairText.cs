/*
 * Maps every repair outcome onto the resource key of the text the participant sees once a repair
 * has been started, blocked or interpreted from its exit code.
 */
using System;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>The words the participant sees for a repair outcome — resource keys, not prose.</summary>
public static class InstallationRepairText
{
    public const string RepairedKey = "Integrity_Repaired";
    public const string RepairedRestartKey = "Integrity_RepairedRestart";
    public const string DeclinedKey = "Integrity_RepairDeclined";
    public const string SourceMissingKey = "Integrity_RepairSourceMissing";
    public const string FailedKey = "Integrity_RepairFailed";
    public const string UnavailableKey = "Integrity_RepairUnavailable";
    public const string BlockedAutoCadRunningKey = "Integrity_RepairBlockedAutoCadRunning";
    public const string StartedKey = "Integrity_RepairStarted";

    /// <summary>
    /// NotAttempted and Unknown both map to UnavailableKey, so the participant sees the same text
    /// for either. An outcome added to the enum without a case here throws
    /// ArgumentOutOfRangeException rather than silently falling back to some key.
    /// </summary>
    public static string KeyFor(InstallationRepairOutcome outcome) => outcome switch
    {
        InstallationRepairOutcome.Repaired => RepairedKey,
        InstallationRepairOutcome.RepairedRestartRequired => RepairedRestartKey,
        InstallationRepairOutcome.DeclinedElevation => DeclinedKey,
        InstallationRepairOutcome.SourceMissing => SourceMissingKey,
        InstallationRepairOutcome.Failed => FailedKey,
        InstallationRepairOutcome.BlockedAutoCadRunning => BlockedAutoCadRunningKey,
        InstallationRepairOutcome.Started => StartedKey,
        InstallationRepairOutcome.NotAttempted => UnavailableKey,
        InstallationRepairOutcome.Unknown => UnavailableKey,
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Every repair outcome needs an honest sentence."),
    };
}
