namespace Syberio.Commands.User.Library;

/// <summary>
/// The Library disk sync's hidden table of log fragments. Its contents are not part of this code base:
/// each member is declared so that callers compile and holds no text, only a private-use character of its own.
/// </summary>
internal static class Constants
{
    internal const string CapableVulkanError = "\uE100";
    internal const string CatalogResolvedSlowMessage = "\uE101";
    internal const string CategoryName = "\uE102";
    internal const string CommaLiteral = "\uE103";
    internal const string Conflicts = "\uE104";
    internal const string Conflicts2 = "\uE105";
    internal const string ConnectionStartedMessage = "\uE106";
    internal const string DontShowAgain = "\uE107";
    internal const string ErrorWhenCapable = "\uE108";
    internal const string Exception = "\uE109";
    internal const string ExceptionCommandName = "\uE10A";
    internal const string ExceptionTypeName = "\uE10B";
    internal const string LocalScanFailed = "\uE10C";
    internal const string LocalScanSkipped = "\uE10D";
    internal const string MachineEnd = "\uE10E";
    internal const string Machines = "\uE10F";
    internal const string Machines2 = "\uE110";
    internal const string Reconciled = "\uE111";
    internal const string Reconciled2 = "\uE112";
    internal const string RegisteredSearchingInvalidCommand = "\uE113";
    internal const string StartupTimingDetailSeparator = "\uE114";
    internal const string StartupTimingMethodEnd = "\uE115";
    internal const string StartupTimingMethodSeparator = "\uE116";
    internal const string SyncMachineDiagPath = "\uE117";
    internal const string Trusted = "\uE118";
    internal const string TrustedLabel = "\uE119";
    internal const string UnknownInstallationVersion = "\uE11A";
    internal const string UnknownVersion = "\uE11B";
    internal const string UnmanagedInstallationMetadata = "\uE11C";
    internal const string Updated = "\uE11D";
    internal const string VersionDifferenceItem = "\uE11E";
    internal const string VersionMismatchMessage = "\uE11F";
    internal const string VersionMismatchTitle = "\uE120";
}
