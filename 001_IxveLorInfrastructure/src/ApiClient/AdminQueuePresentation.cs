using System.Globalization;
using System.Linq;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Queue titles, SLA lines and sorting for the admin queue panel. The SLA lines read from the row itself,
/// so a count never shows without its clock.
/// </summary>
public static class AdminQueuePresentation
{
    /// <summary>
    /// The order queues are shown in. PaidUnfulfilled leads because it is the alarm queue.
    /// </summary>
    public static IReadOnlyList<string> Order { get; } =
    [
        "PaidUnfulfilled",
        "Releases",
        "Kyc",
        "ReviewReports",
        "SupportTickets",
        "Incidents",
    ];

    private static readonly Dictionary<string, string> TitleKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["PaidUnfulfilled"] = "AdminQueue_PaidUnfulfilled",
            ["Releases"] = "AdminQueue_Releases",
            ["Kyc"] = "AdminQueue_Kyc",
            ["ReviewReports"] = "AdminQueue_ReviewReports",
            ["SupportTickets"] = "AdminQueue_SupportTickets",
            ["Incidents"] = "AdminQueue_Incidents",
        };

    /// <summary>The queues in presentation order; queues without one sort after, in arrival order.</summary>
    public static IReadOnlyList<AdminQueueSummary> Sort(IEnumerable<AdminQueueSummary> summaries)
    {
        ArgumentNullException.ThrowIfNull(summaries);

        // Materialised once because both the ordered and the extra query enumerate it, and the
        // input may be single-pass.
        var queues = summaries.ToList();
        // Only the first summary per known key is kept; a duplicate of a known key is dropped,
        // while unknown keys keep every copy in arrival order.
        var ordered = Order
            .Select(k => queues.FirstOrDefault(s => string.Equals(s.Key, k, StringComparison.OrdinalIgnoreCase)))
            .Where(s => s is not null)
            .Select(s => s!);
        // Order.Contains is a linear scan per queue, which is fine for six keys.
        var extra = queues.Where(s => !Order.Contains(s.Key, StringComparer.OrdinalIgnoreCase));

        return ordered.Concat(extra).ToList();
    }

    /// <summary>The localised queue title; the raw key survives for a queue the client does not know about.</summary>
    public static string Title(string key, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // A null key becomes empty, which has no entry, so the method returns empty instead of
        // throwing.
        return TitleKeys.TryGetValue(key ?? string.Empty, out var localisationKey)
            ? loc(localisationKey)
            : key ?? string.Empty;
    }

    /// <summary>Work that has accumulated in one of the alarm queues.</summary>
    public static bool IsAlarm(AdminQueueSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);

        // An alarm queue with nothing in it is not an alarm; other queues never are, whatever
        // their count.
        return summary.Count > 0
            && (string.Equals(summary.Key, "PaidUnfulfilled", StringComparison.OrdinalIgnoreCase)
                || string.Equals(summary.Key, "Incidents", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The queue's SLA line: the oldest row, or that nothing is waiting.</summary>
    public static string AgeLine(AdminQueueSummary summary, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(loc);

        // Count is checked first, so an empty queue says it is empty even when it still reports an
        // oldest age.
        if (summary.Count == 0)
        {
            return loc("AdminQueue_Empty");
        }

        return summary.OldestAgeHours is double hours
            ? string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_OldestFmt"), Age(hours, loc))
            : loc("AdminQueue_AgeNoData");
    }

    /// <summary>The SLA window a queue owes: "due within ...", or that none is configured.</summary>
    public static string DeadlineLine(AdminQueueSummary summary, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(loc);

        // Hours win when both are set; working days show only without an hour deadline.
        if (summary.DeadlineHours is int hours)
        {
            return string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_DeadlineHoursFmt"), hours);
        }

        if (summary.DeadlineWorkingDays is int days)
        {
            return string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_DeadlineDaysFmt"), days);
        }

        return loc("AdminQueue_DeadlineNotSet");
    }

    /// <summary>The answer-deadline line: "must be answered within..." for a queue whose work the admin writes.</summary>
    public static string AnswerDeadlineLine(AdminQueueSummary summary, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(loc);

        // The same precedence as DeadlineLine, with answer wording so the two lines stay in step.
        if (summary.DeadlineHours is int hours)
        {
            return string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_AnswerDeadlineHoursFmt"), hours);
        }

        if (summary.DeadlineWorkingDays is int days)
        {
            return string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_AnswerDeadlineDaysFmt"), days);
        }

        return loc("AdminQueue_AnswerDeadlineNotSet");
    }

    /// <summary>How long a row has waited, off the clock the row was entered on.</summary>
    public static string RowAge(AdminQueueItem item, DateTime utcNow, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(loc);

        if (item.StartedAt is not DateTime at)
        {
            return loc("AdminQueue_AgeNoData");
        }

        // Only Local is converted; Utc and Unspecified are taken as already UTC, so an Unspecified
        // local time reads off by the zone offset.
        var startedUtc = at.Kind == DateTimeKind.Local ? at.ToUniversalTime() : at;

        // A start time later than utcNow, from clock skew between machines, shows as zero minutes
        // instead of a negative age.
        return Age(Math.Max(0d, (utcNow - startedUtc).TotalHours), loc);
    }

    /// <summary>
    /// The row's heading. A looked-up label replaces the ID; a row without a label falls back to a
    /// truncated-ID form, so a missing label never loses the queue.
    /// </summary>
    public static string RowTitle(
        AdminQueueItem item,
        IReadOnlyDictionary<Guid, AdminQueueRowText>? lookup,
        Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(loc);

        if (lookup is null || !lookup.TryGetValue(item.ItemId, out var text))
        {
            // The label is the first 8 characters of the default "D" Guid form, which is the first
            // hex group, so the slice never runs past the string.
            return string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_ItemNoDataFmt"), item.ItemId.ToString()[..8]);
        }

        return text.Title;
    }

    /// <summary>The second line under a labelled row; null when there is no label.</summary>
    public static string? RowSubtitle(AdminQueueItem item, IReadOnlyDictionary<Guid, AdminQueueRowText>? lookup)
    {
        ArgumentNullException.ThrowIfNull(item);

        return lookup is not null && lookup.TryGetValue(item.ItemId, out var text)
            ? text.Subtitle
            : null;
    }

    /// <summary>Who has claimed the row; null when nobody has.</summary>
    public static string? ClaimedLine(AdminQueueItem item, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(loc);

        // A claim known only by admin id still shows, with the name replaced by the no-data text.
        if (!item.ClaimedByAdminId.HasValue && string.IsNullOrWhiteSpace(item.ClaimedByName))
        {
            return null;
        }

        return string.Format(
            CultureInfo.CurrentCulture,
            loc("AdminQueue_ClaimedByFmt"),
            string.IsNullOrWhiteSpace(item.ClaimedByName) ? loc("AdminQueue_NoData") : item.ClaimedByName);
    }

    /// <summary>Minutes under an hour, whole hours under two days, then whole days.</summary>
    private static string Age(double hours, Func<string, string> loc)
    {
        // Under an hour rounds, so 0.99 hours reads 59 minutes and 0.995 hours reads 60 minutes,
        // not 1 hour.
        if (hours < 1d)
        {
            return string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_AgeMinutesFmt"), (int)Math.Round(hours * 60d));
        }

        // At and above an hour the value floors: 47.9 hours reads 47 hours, and 50 hours reads 2
        // days.
        if (hours < 48d)
        {
            return string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_AgeHoursFmt"), (int)Math.Floor(hours));
        }

        return string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_AgeDaysFmt"), (int)Math.Floor(hours / 24d));
    }

    /// <summary>The drill-down's truncation line; null when the queue is not truncated.</summary>
    public static string? TruncatedLine(AdminQueueItems items, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(loc);

        // Limit is shown only when Truncated is set; its value is not checked here.
        return items.Truncated
            ? string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_TruncatedFmt"), items.Limit)
            : null;
    }

}

/// <summary>
/// The customer-facing text of an admin queue row: its heading and the line beneath it.
/// </summary>
public sealed record AdminQueueRowText(string Title, string Subtitle);

/// <summary>The customer-facing text of the paid-unfulfilled queue: labels keyed by the row's id, and the orders themselves.</summary>
public sealed record AdminPaidQueueRows(
    IReadOnlyDictionary<Guid, AdminQueueRowText> Texts,
    IReadOnlyList<AdminPaidUnfulfilledOrder> Orders);
