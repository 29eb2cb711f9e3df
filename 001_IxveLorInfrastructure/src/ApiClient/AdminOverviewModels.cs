using System.Globalization;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Display-ready bar for the admin 30-day installations chart (WPF only references <see cref="HeightPx"/>, labels, colours, and A11y).</summary>
public sealed class AdminOverviewDayBarView
{
    /// <summary>
    /// Always between 2 and 40 px when built by From.
    /// </summary>
    public double HeightPx { get; init; }

    /// <summary>
    /// Current-culture "d MMM" text.
    /// </summary>
    public string DateLabel { get; init; } = string.Empty;

    /// <summary>
    /// Already formatted with the day's label and count.
    /// </summary>
    public string ToolTip { get; init; } = string.Empty;

    /// <summary>Stable per-day token for UI tests (e.g. Admin_Overview_Day_20260511).</summary>
    public string AutomationId { get; init; } = string.Empty;
}

/// <summary>Display-ready top-product row (formatted strings).</summary>
public sealed class AdminOverviewProductRowView
{
    /// <summary>
    /// Passed through unchanged from the aggregate.
    /// </summary>
    public string ProductName { get; init; } = string.Empty;

    /// <summary>Localized "· StudioName", or empty when the product has no studio.</summary>
    public string StudioLine { get; init; } = string.Empty;

    /// <summary>
    /// Current-culture formatted count.
    /// </summary>
    public string CountText { get; init; } = string.Empty;

    /// <summary>Stable token for UI tests (e.g. <c>Admin_Overview_Product_abc123</c>).</summary>
    public string AutomationId { get; init; } = string.Empty;

    /// <summary>AutomationId of the row's Count text element.</summary>
    public string CountAutomationId => AutomationId + "_Count";
}

/// <summary>
/// Aggregated installation counters for the admin inicio dashboard.
/// The WPF layer binds <see cref="DayBars"/> (heights in px) and <see cref="ProductRows"/>; the raw fields
/// (<see cref="Total"/>, counts) stay available for A11y / tests.
/// </summary>
public sealed class AdminOverviewInstallationsView
{
    /// <summary>Longest day bar, in pixels.</summary>
    private const double BarMaxPx = 40;

    /// <summary>Shortest day bar (so a quiet day still reads as a mark).</summary>
    private const double BarMinPx = 2;

    /// <summary>The number of product rows shown while the products list is collapsed.</summary>
    public const int CollapsedRowCount = 5;

    /// <summary>
    /// The localization keys below are resolved when From runs, so a later culture switch needs a
    /// rebuild of the view.
    /// </summary>
    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>Installations in the selected 30-day window.</summary>
    public int Total { get; init; }

    /// <summary>The rendered total (culture-formatted) — what the view shows and tests assert.</summary>
    public string TotalText { get; init; } = string.Empty;

    /// <summary>
    /// Empty by default, so bindings never see null.
    /// </summary>
    public IReadOnlyList<AdminOverviewDayBarView> DayBars { get; init; } = Array.Empty<AdminOverviewDayBarView>();

    /// <summary>
    /// Already sorted by count descending, then name in the current culture.
    /// </summary>
    public IReadOnlyList<AdminOverviewProductRowView> ProductRows { get; init; } = Array.Empty<AdminOverviewProductRowView>();

    /// <summary>Whether the Machines line (machines that checked a licence in the last 7 days) is shown — only when the count was supplied.</summary>
    public bool ShowMachines => MachinesLine.Length > 0;

    /// <summary>Localized Machines line; empty when <see cref="ShowMachines"/> is false.</summary>
    public string MachinesLine { get; init; } = string.Empty;

    /// <summary>Whether the dashboard is actually empty — the view then shows the empty message instead of zeros.</summary>
    public bool IsEmpty => Total == 0;

    /// <summary>The first <see cref="CollapsedRowCount"/> product rows — what the card shows before the user opts into more.</summary>
    public IReadOnlyList<AdminOverviewProductRowView> ProductRowsCollapsed => ProductRows.Take(CollapsedRowCount).ToList();

    /// <summary>Whether the products list is longer than <see cref="CollapsedRowCount"/>, so the card shows the expand control at all.</summary>
    public bool HasProductsToggle => ProductRows.Count > CollapsedRowCount;

    /// <summary>Whether the "Showing N of M" caption should show — only while the list is collapsed.</summary>
    public static bool ShowProductsShownText(bool expanded) => !expanded;

    /// <summary>Builds the bindable view from the API aggregate: label each day and relatively scale its bar against the busiest day (max = 40 px, min = 2 px), format every count, and pre-resolve the culture-dependent product line.</summary>
    public static AdminOverviewInstallationsView From(AdminOverviewInstallations data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // An empty window gives max 0 rather than letting Max throw on an empty sequence.
        var max = data.ByDay.Count == 0 ? 0 : data.ByDay.Max(d => d.Count);
        // Avoid a zero denominator on an all-zero window (every bar collapses to the 2 px minimum then).
        var denom = Math.Max(1, max);

        // One bar per ByDay entry, in the order the aggregate supplies them; no days are added or
        // sorted here.
        var bars = new List<AdminOverviewDayBarView>(data.ByDay.Count);
        foreach (var day in data.ByDay)
        {
            // The label follows the current culture, so it can differ between machines; the
            // AutomationId below uses the invariant culture so tests see the same token
            // everywhere.
            var label = day.Date.ToString("d MMM", CultureInfo.CurrentCulture);
            bars.Add(new AdminOverviewDayBarView
            {
                DateLabel = label,
                ToolTip = string.Format(CultureInfo.CurrentCulture, Loc["AdminOverview_DayToolTipFmt"], label, day.Count),
                HeightPx = day.Count == 0 ? BarMinPx : BarMinPx + ((BarMaxPx - BarMinPx) * day.Count / denom),
                AutomationId = "Admin_Overview_Day_" + day.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            });
        }

        // Deterministic order: most installed first, then name.
        var rows = data.ByProduct
            .OrderByDescending(p => p.Count)
            .ThenBy(p => p.ProductName, StringComparer.CurrentCulture)
            .Select(p => new AdminOverviewProductRowView
            {
                ProductName = p.ProductName,
                StudioLine = string.IsNullOrEmpty(p.StudioName)
                    ? string.Empty
                    : string.Format(CultureInfo.CurrentCulture, Loc["AdminOverview_ProductStudioFmt"], p.StudioName),
                CountText = FormatCount(p.Count),
                AutomationId = "Admin_Overview_Product_" + p.ProductId.ToString(),
            })
            .ToList();

        // Total is taken from the aggregate as is, not summed from ByDay or ByProduct, so the
        // three can disagree.
        return new AdminOverviewInstallationsView
        {
            Total = data.Total,
            TotalText = FormatCount(data.Total),
            DayBars = bars,
            ProductRows = rows,
            MachinesLine = data.MachinesCheckedLicence7d is { } machines
                ? string.Format(CultureInfo.CurrentCulture, Loc["AdminOverview_Machines7dFmt"], FormatCount(machines))
                : string.Empty,
        };
    }

    /// <summary>
    /// Counts use the current culture's digit grouping, so TotalText and CountText can differ from
    /// Total.ToString() in tests.
    /// </summary>
    private static string FormatCount(int value) => value.ToString(CultureInfo.CurrentCulture);
}
