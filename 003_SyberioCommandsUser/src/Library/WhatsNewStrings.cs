namespace Syberio.Commands.User.Library;

/// <summary>
/// The licence list's hidden table of string keys and formats. Its contents are not part of this code base:
/// each member is declared so that callers compile and holds no text, only a private-use character of its own.
/// </summary>
internal static class WhatsNewStrings
{
    internal const string DevicesColonFmt = "\uE200";
    internal const string FullDateFmt = "\uE201";
    internal const string MaintenanceActiveUntilFmt = "\uE202";
    internal const string MaintenanceExpired = "\uE203";
    internal const string NoVersionDownloadsYet = "\uE204";
    internal const string OfflineConfirmedFmt = "\uE205";
    internal const string OfflineConfirmedNow = "\uE206";
    internal const string OfflineDaysFmt = "\uE207";
    internal const string OfflineLineSeparator = "\uE208";
    internal const string SeatsUsedOfFmt = "\uE209";
    internal const string ThisMachineNameFmt = "\uE20A";
    internal const string TrialLeftDaysFmt = "\uE20B";
    internal const string ValidUntilFmt = "\uE20C";
    internal const string VersionDateFmt = "\uE20D";
    internal const string VersionLockedOnFmt = "\uE20E";
}
