/*
 * Turns an admin user-activity record into a flat, display-ready object whose properties are all
 * finished strings or lists of string rows. The constructor is private, so the static From method
 * is the only way to build one. From fills the text lines first, using the caller's lookup to
 * fetch a localized text or format string by key and string.Format with the current culture. It
 * then maps each source collection into row records, putting "—" in place of missing values. The
 * Has flags are worked out from the list counts on every read, so they follow whatever From
 * assigned.
 */
using System.Globalization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Read-only projection of <see cref="AdminUserActivity"/> for the activity tab:
/// every line is already translated and formatted so the view binds it verbatim.
/// </summary>
public sealed class UserActivityTabView
{
    /// <summary>
    /// Holds the lookup given to From; the From method itself uses its own parameter for every text
    /// it builds.
    /// </summary>
    private readonly Func<string, string> _loc;
    /// <summary>
    /// Private so that callers can only get an instance through From, which fills every line and
    /// list before returning it.
    /// </summary>
    private UserActivityTabView(Func<string, string> loc)
    {
        _loc = loc;
    }

    /// <summary>Localized summary of the last password login.</summary>
    public string LastLoginLine { get; private set; } = string.Empty;

    /// <summary>Localized summary of the last panel activity.</summary>
    public string LastPanelLine { get; private set; } = string.Empty;

    /// <summary>Localized two-factor enabled/disabled text.</summary>
    public string TwoFactorLine { get; private set; } = string.Empty;

    /// <summary>Composite 7/30-day activity counter.</summary>
    public string ActiveDaysLine { get; private set; } = string.Empty;

    /// <summary>Latest panel version line; empty when no version is known.</summary>
    public string LatestPanelLine { get; private set; } = string.Empty;

    /// <summary>Subset marker when fewer machines are shown than exist.</summary>
    public string MachinesShownLine { get; private set; } = string.Empty;

    /// <summary>Last lease renewal line; empty when there was none.</summary>
    public string LeaseLine { get; private set; } = string.Empty;

    /// <summary>Last session heartbeat line; empty when there was none.</summary>
    public string SessionLine { get; private set; } = string.Empty;

    /// <summary>Installation attempts/codes.</summary>
    public string InstallationsLine { get; private set; } = string.Empty;

    /// <summary>Favorites and reviews counts.</summary>
    public string FavoritesReviewsLine { get; private set; } = string.Empty;

    /// <summary>Recent device sign-ins.</summary>
    public IReadOnlyList<UserActivityDeviceLoginRow> DeviceLogins { get; private set; } =
        Array.Empty<UserActivityDeviceLoginRow>();

    /// <summary>Registered machines.</summary>
    public IReadOnlyList<UserActivityMachineRow> Machines { get; private set; } =
        Array.Empty<UserActivityMachineRow>();

    /// <summary>Product usage rows.</summary>
    public IReadOnlyList<UserActivityProductRow> Products { get; private set; } =
        Array.Empty<UserActivityProductRow>();

    /// <summary>Telemetry counts per type over the last 7 days.</summary>
    public IReadOnlyList<UserActivityTelemetryRow> Telemetry { get; private set; } =
        Array.Empty<UserActivityTelemetryRow>();

    /// <summary>Open incidents.</summary>
    public IReadOnlyList<UserActivityIncidentRow> Incidents { get; private set; } =
        Array.Empty<UserActivityIncidentRow>();

    /// <summary>Recent orders.</summary>
    public IReadOnlyList<UserActivityOrderRow> Orders { get; private set; } = Array.Empty<UserActivityOrderRow>();

    /// <summary>Subscription commercial rows.</summary>
    public IReadOnlyList<UserActivitySubscriptionRow> Subscriptions { get; private set; } =
        Array.Empty<UserActivitySubscriptionRow>();

    /// <summary>Open support ticket feed.</summary>
    public IReadOnlyList<UserActivityTicketRow> Tickets { get; private set; } = Array.Empty<UserActivityTicketRow>();

    /// <summary>True when there are device logins.</summary>
    public bool HasDeviceLogins => DeviceLogins.Count > 0;

    /// <summary>True when there are machines.</summary>
    public bool HasMachines => Machines.Count > 0;

    /// <summary>True when there are product rows.</summary>
    public bool HasProducts => Products.Count > 0;

    /// <summary>True when there are telemetry rows.</summary>
    public bool HasTelemetry => this.Telemetry.Count > 0;

    /// <summary>True when there are open incidents.</summary>
    public bool HasIncidents => Incidents.Count > 0;

    /// <summary>True when there are orders.</summary>
    public bool HasOrders => Orders.Count > 0;

    /// <summary>True when there are subscriptions.</summary>
    public bool HasSubscriptions => Subscriptions.Count > 0;

    /// <summary>True when there are open tickets.</summary>
    public bool HasTickets => Tickets.Count > 0;

    /// <summary>
    /// Formats a timestamp as a calendar date in the machine's local time zone, used for the
    /// registration, order and subscription dates.
    /// </summary>
    private static string LocalDate(DateTime atUtc)
    {
        // Marks an Unspecified value as UTC so the next line converts it from UTC. A value already
        // marked Local is left as it is by ToLocalTime. As a result, 23:30 UTC shows as the next
        // calendar day in a zone two hours ahead.
        var utc = atUtc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(atUtc, DateTimeKind.Utc) : atUtc;
        var local = utc.ToLocalTime();
        // The custom pattern puts literal dots between day, month and year, so the layout stays
        // the same in every culture.
        return local.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Builds a view from the activity DTO, using <paramref name="loc"/> to look up
    /// the localized texts and format strings.
    /// </summary>
    public static UserActivityTabView From(AdminUserActivity source, Func<string, string> loc)
    {
        // Both arguments are checked before any lookup runs, so a null fails at once with an
        // ArgumentNullException and no half-built view.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(loc);

        // The initializer sets the single-value lines. Lease, session and latest-panel lines
        // become empty strings when their source value is null, so the view can hide them. The
        // machines-shown and installations lines depend on more than one value and are set after
        // this block.
        var m = new UserActivityTabView(loc)
        {
            LastLoginLine =
                string.Format(
                    CultureInfo.CurrentCulture,
                    loc("AdminActivity_LastPasswordLoginFmt"),
                    LastLoginText.For(source.LastLoginAt)),
            LastPanelLine = string.Format(
                CultureInfo.CurrentCulture,
                loc("AdminActivity_LastPanelActivityFmt"),
                LastLoginText.For(source.LastPanelActivityAt)),
            TwoFactorLine = loc(source.TwoFactorEnabled ? "AdminActivity_TwoFactorEnabled" : "AdminActivity_TwoFactorDisabled"),
            ActiveDaysLine = string.Format(
                CultureInfo.CurrentCulture,
                loc("AdminActivity_ActiveDaysFmt"),
                source.ActiveDaysLast7,
                source.ActiveDaysLast30),
            LatestPanelLine = source.LatestPanelVersion is { } panel
                ? string.Format(CultureInfo.CurrentCulture, loc("AdminActivity_LatestPanelFmt"), panel)
                : string.Empty,
            LeaseLine = source.LastLeaseRenewalAt is not null
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    loc("AdminActivity_LastLeaseFmt"),
                    LastLoginText.For(source.LastLeaseRenewalAt))
                : string.Empty,
            SessionLine = source.LastSessionHeartbeatAt is not null
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    loc("AdminActivity_LastSessionFmt"),
                    LastLoginText.For(source.LastSessionHeartbeatAt))
                : string.Empty,
            FavoritesReviewsLine = string.Format(
                CultureInfo.CurrentCulture,
                loc("AdminActivity_FavoritesReviewsFmt"),
                source.FavoritesCount,
                source.ReviewsCount)
        };

        // An empty source gives the shared empty array instead of a new list. A missing IP hash or
        // user agent shows as "—", while the login time goes through LastLoginText.For.
        m.DeviceLogins = source.RecentDeviceLogins.Count == 0
            ? Array.Empty<UserActivityDeviceLoginRow>()
            : source.RecentDeviceLogins.Select(d => new UserActivityDeviceLoginRow(
                LastLoginText.For(d.LoginAt),
                d.IpHashShort ?? "—",
                d.UserAgent ?? "—")).ToList();

        // Each machine keeps seven display strings. The outdated and merged marks are a localized
        // word when the flag is true and an empty string otherwise, so the view can bind them
        // directly.
        m.Machines = source.Machines.Count == 0
            ? Array.Empty<UserActivityMachineRow>()
            : source.Machines.Select(mach => new UserActivityMachineRow(
                mach.Name ?? "—",
                mach.OperatingSystem ?? "—",
                LocalDate(mach.RegisteredAt),
                LastLoginText.For(mach.LastSeenAt),
                mach.LastPanelBuild ?? "—",
                mach.IsOutdatedPanel ? loc("AdminActivity_OutdatedPanel") : string.Empty,
                mach.IsMerged ? loc("AdminActivity_MergedMachine") : string.Empty)).ToList();

        // Shown only when at least one machine is listed and the total is larger than the count
        // listed. For example, 5 listed of 12 formats with 5 and 12. If no machines are listed,
        // the line stays empty even when the total is above zero.
        m.MachinesShownLine =
            source.MachinesTotal > source.Machines.Count && source.Machines.Count > 0
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    loc("AdminActivity_MachinesShownFmt"),
                    source.Machines.Count,
                    source.MachinesTotal)
                : string.Empty;

        // The "N0" format adds the culture's group separators and drops decimals. For example,
        // 12345 checks become "12,345" under an English culture.
        m.Products = source.ProductUsage.Count == 0
            ? Array.Empty<UserActivityProductRow>()
            : source.ProductUsage.Select(p => new UserActivityProductRow(
                p.ProductName,
                p.Checks.ToString("N0", CultureInfo.CurrentCulture),
                LastLoginText.For(p.LastCheckAt),
                p.Denials.ToString("N0", CultureInfo.CurrentCulture))).ToList();

        var ins = source.Installations;
        // The error-code text is built only when LastErrorCode is non-null, so an absent code adds
        // nothing to the line.
        var errCode = ins.LastErrorCode is { } code
            ? string.Format(CultureInfo.CurrentCulture, loc("AdminActivity_LastErrorCodeFmt"), code)
            : string.Empty;
        // Zero attempts give an empty line, even when an error code is present. Otherwise
        // attempts, successes and failures fill the format, and any error code is appended after a
        // " · " separator. For example, 4, 3 and 1 with a code give the formatted counts followed
        // by " · " and the code text.
        m.InstallationsLine = ins.Attempts == 0
            ? string.Empty
            : string.Format(
                      CultureInfo.CurrentCulture,
                      loc("AdminActivity_InstallationsFmt"),
                      ins.Attempts,
                      ins.Successes,
                      ins.Failures)
                  + (errCode.Length == 0 ? string.Empty : " · " + errCode);

        // Each telemetry type keeps its name as given and only its count is formatted with "N0".
        m.Telemetry = source.Telemetry7d.Count == 0
            ? Array.Empty<UserActivityTelemetryRow>()
            : source.Telemetry7d.Select(t => new UserActivityTelemetryRow(
                t.Type,
                t.Count.ToString("N0", CultureInfo.CurrentCulture))).ToList();

        // Summary, severity and status are passed through unchanged; only the last-signal time is
        // formatted.
        m.Incidents = source.OpenIncidents.Count == 0
            ? Array.Empty<UserActivityIncidentRow>()
            : source.OpenIncidents.Select(i => new UserActivityIncidentRow(
                i.Summary,
                i.Severity,
                i.Status,
                LastLoginText.For(i.LastSignalAt))).ToList();

        // Amounts use two decimals followed by the currency value, so 19.9 with "EUR" gives "19.90
        // EUR" under an English culture. A missing product name shows as "—".
        m.Orders = source.RecentOrders.Count == 0
            ? Array.Empty<UserActivityOrderRow>()
            : source.RecentOrders.Select(o => new UserActivityOrderRow(
                o.ProductName ?? "—",
                string.Format(CultureInfo.CurrentCulture, "{0:N2} {1}", o.Amount, o.Currency),
                o.Status,
                LocalDate(o.CreatedAt))).ToList();

        // The period end is shown as a local date. CancelAtPeriodEnd stays a bool so the view can
        // decide how to show it.
        m.Subscriptions = source.Subscriptions.Count == 0
            ? Array.Empty<UserActivitySubscriptionRow>()
            : source.Subscriptions.Select(s => new UserActivitySubscriptionRow(
                s.Name,
                s.Kind,
                s.Status,
                LocalDate(s.CurrentPeriodEnd),
                s.CancelAtPeriodEnd)).ToList();

        // Ticket number, subject and status pass through unchanged, and the last message time is
        // formatted with LastLoginText.For.
        m.Tickets = source.OpenTickets.Count == 0
            ? Array.Empty<UserActivityTicketRow>()
            : source.OpenTickets.Select(t => new UserActivityTicketRow(
                t.Number,
                t.Subject,
                t.Status,
                LastLoginText.For(t.LastMessageAt))).ToList();

        // At this point every property has been assigned, so the instance is complete when
        // returned.
        return m;
    }

    /// <summary>Device login presentation row.</summary>
    public sealed record UserActivityDeviceLoginRow(string LoginAt, string IpHashShort, string UserAgent);

    /// <summary>Machine presentation row.</summary>
    public sealed record UserActivityMachineRow(
        string Name,
        string Os,
        string RegisteredAt,
        string LastSeenAt,
        string PanelBuild,
        string OutdatedMark,
        string MergedMark);

    /// <summary>Product usage presentation row.</summary>
    public sealed record UserActivityProductRow(string Name, string Checks, string LastCheckAt, string Denials);

    /// <summary>Telemetry count per event type.</summary>
    public sealed record UserActivityTelemetryRow(string Type, string Count);

    /// <summary>Incident presentation row.</summary>
    public sealed record UserActivityIncidentRow(string Summary, string Severity, string Status, string LastSignalAt);

    /// <summary>Order presentation row.</summary>
    public sealed record UserActivityOrderRow(
        string Product,
        string Amount,
        string Status,
        string CreatedAt);

    /// <summary>Subscription commercial presentation row.</summary>
    public sealed record UserActivitySubscriptionRow(
        string Name,
        string Kind,
        string Status,
        string PeriodEnd,
        bool CancelAtPeriodEnd);

    /// <summary>Support ticket feed presentation row.</summary>
    public sealed record UserActivityTicketRow(string Number, string Subject, string Status, string LastMessageAt);
}
