using System.Globalization;
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Wpf.ViewModels.Admin;

/// <summary>
/// RU: Проекция статистики API в плоские строки плитки <c>Api</c> карточки
/// системы — чистая сборка без WPF и сетевого I/O. Строка P95 — диапазон
/// max…min P95 по точкам ряда со значением, строка Availability — нижняя
/// граница доступности ряда, строка точности — последняя граница задержек.
/// Тихий путь — все строки <c>null</c>.
/// ENG: Projection of the API statistics into flat strings for the
/// <c>Api</c> tile of the system card — pure composition without WPF or
/// network I/O. The P95 line is the max…min P95 over the series points with
/// a value, the availability line the lower availability bound of the
/// series, the precision line the last latency bound.
/// Silent path — all strings <c>null</c>.
/// </summary>
public static class ApiStatsTile
{
    /// <summary>RUS: Верхних маршрутов на вид.
    /// ENG: Top routes per kind.</summary>
    public const int LeadersPerKind = 3;

    /// <summary>
    /// A null response yields Silent with every line null. A response with no usable points instead
    /// yields the localized no-data text, so the tile can tell the two cases apart. loc must not be
    /// null.
    /// </summary>
    public static ApiStatsTile.Presentation Compose(
        ApiStatsResponse response,
        Func<string, string> loc,
        DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(loc);

        if (response is null)
        {
            return Silent;
        }

        var culture = CultureInfo.CurrentCulture;

        string p95SeriesLine;
        // Points without P95 are dropped, not counted as zero. The line shows max then min,
        // rounded, plus the count of points used; e.g. 412.6 and 87.2 over 12 points give "413",
        // "87", "12".
        var latencies = response.Series
            .Where(p => p.P95Ms.HasValue)
            .Select(p => p.P95Ms!.Value)
            .ToList();
        if (latencies.Count > 0)
        {
            p95SeriesLine = string.Format(
                culture,
                loc("Admin_ApiStats_P95SeriesFmt"),
                Math.Round(latencies.Max()).ToString("0", culture),
                Math.Round(latencies.Min()).ToString("0", culture),
                latencies.Count.ToString(culture));
        }
        else
        {
            p95SeriesLine = loc("Admin_Api_NoData");
        }

        string availabilitySeriesLine;
        var availabilities = response.Series
            .Where(p => p.Availability.HasValue)
            .Select(p => p.Availability!.Value)
            .ToList();
        if (availabilities.Count > 0)
        {
            // The lowest availability fraction is scaled to a percentage with two decimals, e.g.
            // 0.99734 becomes "99.73".
            availabilitySeriesLine = string.Format(
                culture,
                loc("Admin_ApiStats_AvailabilitySeriesFmt"),
                (availabilities.Min() * 100).ToString("0.00", culture),
                availabilities.Count.ToString(culture));
        }
        else
        {
            availabilitySeriesLine = loc("Admin_Api_NoData");
        }

        string? windowNoteLine = null;
        // The note appears only when measurement started after the window start; equal or earlier
        // values leave it null.
        if (response.MeasuredSince is DateTime measuredSince
            && measuredSince > response.FromUtc)
        {
            windowNoteLine = string.Format(
                culture,
                loc("Admin_ApiStats_IncompleteWindowFmt"),
                SubscriptionDates.MoscowDateTime(measuredSince, "dd.MM.yyyy HH:mm"));
        }

        // Only the last latency bound is shown, read as the upper limit of precision; an empty
        // bounds list gives a null line.
        string? precisionLine = response.LatencyBoundsMs.Count > 0
            ? string.Format(
                culture,
                loc("Admin_ApiStats_PrecisionFmt"),
                response.LatencyBoundsMs[^1].ToString(culture))
            : null;

        return new ApiStatsTile.Presentation(
            p95SeriesLine,
            availabilitySeriesLine,
            windowNoteLine,
            precisionLine,
            Leaders(
                response.TopRoutesByServerErrors,
                "Admin_ApiStats_Leader5xxFmt",
                isCount: true,
                value: r => r.ServerErrors,
                culture,
                loc),
            Leaders(
                response.TopRoutesByP95,
                "Admin_ApiStats_LeaderP95Fmt",
                isCount: false,
                value: r => r.P95Ms,
                culture,
                loc));
    }

    /// <summary>
    /// Take runs before Where, so at most LeadersPerKind routes from the server's order are
    /// considered, and filtered ones are not backfilled. Routes with no value are skipped, and
    /// count rows also skip zero, so fewer than three lines can result.
    /// </summary>
    private static IReadOnlyList<string> Leaders(
        IReadOnlyList<ApiStatsRoute> routes,
        string formatKey,
        bool isCount,
        Func<ApiStatsRoute, double?> value,
        CultureInfo culture,
        Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(value);
        return routes
            .Take(LeadersPerKind)
            .Where(r =>
                value(r) is double measured
                && (!isCount || measured > 0))
            .Select(r => string.Format(
                culture,
                loc(formatKey),
                r.Method,
                r.Route,
                (isCount ? value(r)!.Value : Math.Round(value(r)!.Value))
                    .ToString("0", culture),
                r.IsFileTransfer
                    ? loc("Admin_ApiStats_FileTransferMark")
                    : string.Empty))
            .ToList();
    }

    /// <summary>RUS: Тихий ``Presentation`` — все строки ``null``.
    /// ENG: Silent ``Presentation`` — all strings ``null``.</summary>
    public static readonly ApiStatsTile.Presentation Silent = new(
        P95SeriesLine: null,
        AvailabilitySeriesLine: null,
        WindowNoteLine: null,
        PrecisionLine: null,
        Leaders5xx: Array.Empty<string>(),
        LeadersP95: Array.Empty<string>());

    public sealed record Presentation(
        string? P95SeriesLine,
        string? AvailabilitySeriesLine,
        string? WindowNoteLine,
        string? PrecisionLine,
        IReadOnlyList<string> Leaders5xx,
        IReadOnlyList<string> LeadersP95);
}
