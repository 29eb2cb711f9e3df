/*
 * Install operation and outcome names as lowercase strings; both groups use the same "unknown"
 * text, so a bare value alone does not show its group.
 */
namespace IxveLor.Infrastructure.Installation.Attempts;

/// <summary>Вид операции установки.</summary>
public static class InstallAttemptOperation
{
    public const string Unknown = "unknown";
    public const string Install = "install";
    public const string Update = "update";
    public const string Uninstall = "uninstall";
    public const string Repair = "repair";
}

/// <summary>Исход операции установки.</summary>
public static class InstallAttemptOutcome
{
    public const string Unknown = "unknown";
    public const string Success = "success";
    public const string Failure = "failure";
    public const string Cancelled = "cancelled";
}
