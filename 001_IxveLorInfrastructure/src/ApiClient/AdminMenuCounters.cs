using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Left-menu badge counters for the admin client.
/// </summary>
/// <remarks>
/// <para>
/// Pure and WPF-free, so the decision logic — which menu item shows which count, when the whole
/// counter hides itself — is covered by plain tests on both targets.
/// </para>
/// <para>
/// Every number comes from the queue-summary response, so the menu can never drift from what
/// the queue pages say.
/// </para>
/// </remarks>
public static class AdminMenuCounters
{
    private static readonly string[] NeededKeys =
    ["PaidUnfulfilled", "Kyc", "Releases", "Incidents", "SupportTickets", "ReviewReports"];

    /// <summary>
    /// <paramref name="queues"/> is the raw queue-summary response, or <c>null</c> when the load
    /// failed. <c>null</c>, an empty list, or a list missing one of the keys the menu needs
    /// yields <see cref="AdminMenuBadges.Available"/> = false, so the whole counter block shows
    /// nothing rather than a partial or stale picture.
    /// </summary>
    public static AdminMenuBadges From(IReadOnlyList<AdminQueueSummary>? queues)
    {
        // Null and empty both give the unavailable result, so a failed load and an empty reply
        // hide the block the same way.
        if (queues is null || queues.Count == 0)
        {
            return new AdminMenuBadges(false, None, None, None, None, None);
        }
        var byKey = new Dictionary<string, AdminQueueSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var summary in queues)
        {
            // Keys are matched case-insensitively and a later duplicate overwrites an earlier one;
            // the sum below still counts both.
            byKey[summary.Key] = summary;
        }
        // Unknown keys are ignored; a needed key missing means the backend and this client
        // disagree about the protocol, so the safe answer is the same as loading failed.
        if (NeededKeys.Any(key => !byKey.ContainsKey(key)))
        {
            return new AdminMenuBadges(false, None, None, None, None, None);
        }
        var payments = byKey["PaidUnfulfilled"];
        var incidents = byKey["Incidents"];
        // The sum runs over every entry, including unknown keys and duplicates, not just the six
        // needed ones.
        var attention = queues.Sum(q => q.Count);
        var alarm = AdminQueuePresentation.IsAlarm(payments) || AdminQueuePresentation.IsAlarm(incidents);
        // Payments and platform help always get the alarm styling; the summary badge is styled as
        // alarm only when IsAlarm holds for payments or incidents.
        return new AdminMenuBadges(
            true,
            Badge(attention, alarm),
            Badge(payments.Count, isAlarm: true),
            Badge(byKey["Kyc"].Count),
            Badge(byKey["Releases"].Count),
            Badge(incidents.Count, isAlarm: true));
    }

    /// <summary>
    /// Forced <c>99+</c> above 99 — never a three-digit number in the cell.
    /// </summary>
    public static string FormatCount(int count)
        => count > 99 ? "99+" : count.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Six separate None badges would be equal; the unavailable result uses the same value for all
    /// of them.
    /// </summary>
    private static MenuBadge None => MenuBadge.None;

    /// <summary>
    /// No badge for a zero count; otherwise the formatted count, with the alarm flag choosing
    /// the badge's styling.
    /// </summary>
    private static MenuBadge Badge(int count, bool isAlarm = false)
        => count <= 0
            ? MenuBadge.None
            : isAlarm
                ? new MenuBadge(FormatCount(count), IsQueue: false, HasWork: false)
                : new MenuBadge(FormatCount(count), IsQueue: false, HasWork: true);
}
