/*
 * Holds the string labels that Library failures are recorded under. Each constant is built with
 * nameof, so its value always equals its own identifier.
 */
namespace Syberio.Commands.User.Library;

/// <summary>Call-site names the Library actions record their failures under; the value is the name.</summary>
public static class FailureFunnelSource
{
    /// <summary>
    /// Renaming one of these constants also changes the label that gets recorded, because nameof
    /// produces the identifier's text.
    /// </summary>
    public const string LibraryAccessRequestFailed = nameof(LibraryAccessRequestFailed);
    public const string LibraryActionFailed = nameof(LibraryActionFailed);
    public const string LibraryBatchFailed = nameof(LibraryBatchFailed);
    public const string LibraryBatchUpdateFailed = nameof(LibraryBatchUpdateFailed);
    public const string LibraryIntegrityCheckFailed = nameof(LibraryIntegrityCheckFailed);
    public const string LibraryRepairFailed = nameof(LibraryRepairFailed);
    public const string LibraryUninstallFailed = nameof(LibraryUninstallFailed);
    public const string LibraryUpdateCheckError = nameof(LibraryUpdateCheckError);
    public const string LibraryUpdateFailed = nameof(LibraryUpdateFailed);
}
