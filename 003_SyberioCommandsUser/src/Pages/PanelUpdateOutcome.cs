using IxveLor.Infrastructure.Updates;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Maps an update query result onto the <see cref="MyPanelPage"/> copy state.
/// Pure and shared so the mapping is testable without spinning up a WPF window.
/// </summary>
public static class PanelUpdateOutcome
{
    /// <summary>
    /// Interprets one <c>GetLatestVersionAsync</c> result against the installed
    /// version. A failed query or missing value is unknown, an empty value with
    /// no update means an empty channel, and "newer version available" is only
    /// reported when the latest version is strictly newer than the current one.
    /// </summary>
    public static PanelUpdateState From(bool isSuccess, string? latestVersion, bool updateAvailable, string currentVersion)
    {
        // A failed query and a null value both mean nothing is known, so neither can report up to
        // date.
        if (!isSuccess || latestVersion == null)
        {
            return PanelUpdateState.Unknown;
        }

        if (!updateAvailable)
        {
            // An empty string with no update means the channel has no release published, which
            // differs from being current.
            return latestVersion.Length == 0 ? PanelUpdateState.ChannelEmpty : PanelUpdateState.UpToDate;
        }

        // Only a strictly newer version counts as available.
        return (VersionHelper.IsStrictlyNewer(latestVersion, currentVersion)
            ? PanelUpdateState.Available
            : PanelUpdateState.UpToDate);
    }
}
