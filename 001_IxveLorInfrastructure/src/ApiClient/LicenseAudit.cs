/*
 * Fixed string names for license audit events and their results, so every user of a constant
 * compares the same exact text.
 */
namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Event names are lowercase, dot-separated and start with license; changing a value changes the
/// text for that event everywhere it is used.
/// </summary>
public static class LicenseAuditEventTypes
{
    public const string ValidationSuccess = "license.validation.success";
    public const string ValidationFailure = "license.validation.failure";
    public const string ValidationDenied = "license.validation.denied";
    public const string TrialStarted = "license.trial.started";
    public const string MachineBound = "license.machine.bound";
    public const string MachineUnbound = "license.machine.unbound";
    public const string LeaseRenewed = "license.lease.renewed";
    public const string OfflineModeActivated = "license.offline.activated";
    public const string OfflineModeExpired = "license.offline.expired";
    public const string OfflineModeExtended = "license.offline.extended";
    public const string SuspiciousActivity = "license.security.suspicious";
}

/// <summary>
/// Result names are capitalized words matching their member names, unlike the lowercase dotted
/// event names.
/// </summary>
public static class LicenseAuditResultNames
{
    public const string Success = "Success";
    public const string Failure = "Failure";
    public const string Denied = "Denied";
    public const string Error = "Error";
    public const string Warning = "Warning";
}
