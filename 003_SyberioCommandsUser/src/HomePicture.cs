using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User;

/// <summary>
/// The Home's one picture, composed from what is already loaded. Pure: the same inputs give the
/// same picture, so a page can change nothing and the chip will not either — the silence rule
/// lives here, written once. "Within seven days" is the whole concession to renewal: before it a
/// trial is a fact, inside it somebody has to act.
/// </summary>
public static class HomePicture
{
    /// <summary>The window a trial or an offline package is warned about.</summary>
    public const int WarnDays = 7;

    /// <summary>Where a mark is acted on — the tab a click on the line takes.</summary>
    public static UserRoute RouteFor(HomeIssueKind kind) => kind switch
    {
        HomeIssueKind.Updates => UserRoute.Updates,
        HomeIssueKind.TrialEnding => UserRoute.Licenses,
        HomeIssueKind.OfflineEnding => UserRoute.Devices,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// The first tab's step before anything is read — over the Home that shows when a visit
    /// starts, so no count appears that is not shown.
    /// </summary>
    public static Picture Checking { get; } = new(HomeState.Checking, null, null, []);

    /// <summary>
    /// Composes the picture. Counts are null while the fact is unknown (a failed load); an
    /// offline visit reads as cached, and only there is the nearest offline package warned about.
    /// </summary>
    public static Picture Compose(
        bool offline,
        IReadOnlyCollection<InstalledProductDto>? installedHere,
        IReadOnlyCollection<string>? updateNames,
        DevicesPicture.OfflineRow? nearestOffline)
    {
        // Issues are appended in a fixed order: updates, then trials, then the offline package.
        var issues = new List<Issue>();

        // An empty list and a null list both add no mark, but only null makes the state Unknown
        // below.
        if (updateNames is { Count: > 0 })
        {
            issues.Add(new Issue(HomeIssueKind.Updates, string.Join(", ", updateNames), null));
        }

        if (installedHere is not null)
        {
            // Trials are ordered by days left, so a trial with 2 days comes before one with 6;
            // updates stay first and the offline package last, whatever its days.
            foreach (var product in installedHere
                .Where(p => p.License is { IsTrial: true, TrialDaysRemaining: <= WarnDays })
                .OrderBy(p => p.License.TrialDaysRemaining))
            {
                issues.Add(new Issue(HomeIssueKind.TrialEnding, product.ProductName, product.License.TrialDaysRemaining));
            }
        }

        // Only an offline visit warns of the package; online, a nearby expiry is ignored here.
        if (offline && nearestOffline is not null && nearestOffline.DaysLeft <= WarnDays)
        {
            issues.Add(new Issue(HomeIssueKind.OfflineEnding, nearestOffline.ProductName, nearestOffline.DaysLeft));
        }

        // Offline wins over everything, so a cached visit never reads as Unknown or AllGood;
        // otherwise either fact missing gives Unknown even when issues exist, since a failed load
        // cannot prove all is well.
        var state = offline
            ? HomeState.Offline
            : installedHere is null || updateNames is null
                ? HomeState.Unknown
                : issues.Count > 0 ? HomeState.NeedsAttention : HomeState.AllGood;

        // Counts pass through as null when their source is null, so the view can tell "unknown"
        // from zero.
        return new Picture(state, installedHere?.Count, updateNames?.Count, issues);
    }

    /// <param name="Kind">What is worth acting on.</param>
    /// <param name="Subject">The product or the update list.</param>
    /// <param name="DaysLeft">The warning's window; null for updates.</param>
    public sealed record Issue(HomeIssueKind Kind, string Subject, int? DaysLeft);

    /// <param name="State">The server's reading, the offline one, or Checking while the tab lands.</param>
    /// <param name="InstalledHere">Null while the fact is unknown.</param>
    /// <param name="UpdatesCount">Null while the fact is unknown.</param>
    /// <param name="Issues">Most urgent first.</param>
    public sealed record Picture(
        HomeState State,
        int? InstalledHere,
        int? UpdatesCount,
        IReadOnlyList<Issue> Issues);
}
