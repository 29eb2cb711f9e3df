/*
 * Holds the fixed strings of the install-attempt report queue: its folder name, report file
 * extension, log subsystem tag and log message texts.
 */
namespace IxveLor.Infrastructure.Installation.Attempts;

/// <summary>Очередь отчётов о попытках установки: папка, расширение и тексты журнала.</summary>
public static class InstallAttemptPaths
{
    public const string QueueFolder = "InstallAttempts";
    public const string AttemptExtension = ".json";
    public const string Subsys = "InstallAttempts";
    public const string QueueWriteFailed = "queue write failed";
    public const string QueueDeleteFailed = "queue delete failed";
    public const string OrphanPruned = "orphan pruned";
    public const string PoisonPruned = "poison pruned";
    /// <summary>
    /// The trailing space lets text appended after it read as a separate word.
    /// </summary>
    public const string ServerRejected = "server rejected ";
    public const string DroppedSuffix = ", dropped";
}
