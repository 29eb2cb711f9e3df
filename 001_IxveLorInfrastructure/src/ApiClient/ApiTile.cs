using System;
using System.Globalization;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// The «Сведения об API» tile of the platform administration console, as a presentation. This is a VALUE, not a ViewModel: it
    /// takes the status and a strings delegate as arguments, and the only authority on the colour of each value is the server's
    /// own thresholds — a client constant here would silently drift away from the gate.
    /// Colour never ships pre-resolved, so the tile picks it up live when the theme changes.
    /// </summary>
    public static class ApiTile
    {
        /// <summary>How strongly a value stands out. The view maps it onto Trusted Success / Warning / Critical.</summary>
        public enum Level
        {
            /// <summary>No threshold applies, or there is no data yet — the default colour, no judgement either way.</summary>
            Unknown,
            /// <summary>On the good side of the warning threshold.</summary>
            Ok,
            /// <summary>Past the warning threshold, not yet past the critical one.</summary>
            Warning,
            /// <summary>Past the critical threshold.</summary>
            Critical
        }

        /// <summary>
        /// What the tile shows ready to bind. The p95 line is null when there is no p95 measured, the counts line is null when the
        /// server reported no request count, and the window line is null unless measuring started less than 24 hours ago.
        /// <see cref="IncompleteLine"/> is one short line about dropped cells or lost requests, null when there are none.
        /// </summary>
        public sealed record Presentation(string AvailabilityLine, Level AvailabilityLevel, string P95Line, Level P95Level, string CountsLine, string WindowLine, string IncompleteLine = null);

        /// <summary>What to show when there is nothing to report. The tile is hidden entirely — saying nothing is different from
        /// zeros.</summary>
        public static readonly Presentation Silent = new Presentation(null, Level.Unknown, null, Level.Unknown, null, null);

        /// <summary>Composes the tile content from the status frame. Availability and the 95th percentile are two independent
        /// families — one without the other is normal, each is judged against its own thresholds.
        /// <para>When the server sent neither thresholds nor an availability value, the whole tile is <see cref="Silent"/>.</para></summary>
        public static Presentation Compose(SystemStatus status, Func<string, string> loc, DateTime utcNow)
        {
            ArgumentNullException.ThrowIfNull(status);
            ArgumentNullException.ThrowIfNull(loc);

            var thresholds = status.ApiStatsThresholds;
            // Thresholds alone are enough to show the tile; then availability reads as no data
            // rather than the tile hiding.
            if (thresholds == null && status.ApiAvailabilityLast24Hours == null)
                return Silent;

            // One culture for every number and format string, so separators agree across the lines
            // of the tile.
            var culture = CultureInfo.CurrentCulture;

            string availabilityLine;
            var availabilityLevel = Level.Unknown;
            if (status.ApiAvailabilityLast24Hours is { } availability) {
                // Availability is a fraction, so it is scaled to a percentage before formatting,
                // e.g. 0.99874 becomes "99.87".
                availabilityLine = string.Format(culture, loc("Admin_Api_AvailabilityFmt"), (availability * 100).ToString("0.00", culture));
                // Both thresholds must be present to judge. Lower is worse here: a value equal to
                // a threshold is not past it, so 0.99 against a warning of 0.99 is Ok.
                availabilityLevel = thresholds is { AvailabilityCritical: { } criticalValue, AvailabilityWarning: { } warningValue }
                    ? availability < criticalValue ? Level.Critical : availability < warningValue ? Level.Warning : Level.Ok
                    : Level.Unknown;
            }
            else
                availabilityLine = loc("Admin_Api_NoData");

            string p95Line = null;
            var p95Level = Level.Unknown;
            if (status.ApiP95MsLast24Hours is { } p95) {
                // Rounded to whole milliseconds for display only; the level is judged on the
                // unrounded value, so 499.6 shows "500" yet stays below a 500 warning.
                p95Line = string.Format(culture, loc("Admin_Api_P95Fmt"), Math.Round(p95).ToString("0", culture));
                // Unlike availability, a higher p95 is worse and equality already counts, so 800
                // ms against a critical of 800 is Critical.
                p95Level = thresholds is { P95CriticalMs: { } criticalValue, P95WarningMs: { } warningValue }
                    ? p95 >= criticalValue ? Level.Critical : p95 >= warningValue ? Level.Warning : Level.Ok
                    : Level.Unknown;
            }

            // Only the total decides whether the line exists; the other buckets may still be null
            // and show as dashes.
            string countsLine = status.ApiRequestsLast24Hours is null
                ? null
                : string.Format(culture, loc("Admin_Api_CountsFmt"),
                    Show(status.ApiRequestsLast24Hours), Show(status.ApiServerErrorsLast24Hours), Show(status.ApiAbortedLast24Hours), Show(status.ApiRateLimitedLast24Hours));

            // The window line appears only while measuring covers less than a full day, so the
            // 24-hour figures would otherwise overstate their span.
            string windowLine = status.ApiStatsMeasuredSince is { } since && since > utcNow.AddHours(-24)
                ? string.Format(culture, loc("Admin_Api_WindowFmt"), Wpf.ViewModels.SubscriptionDates.MoscowDateTime(since, "dd.MM.yyyy HH:mm"))
                : null;

            // A missing count is treated as zero here, so the note appears only when at least one
            // of the two is positive.
            long cells = status.ApiStatsDroppedCells ?? 0, lost = status.ApiStatsLostRequests ?? 0;
            var incompleteLine = cells > 0 || lost > 0 ? string.Format(culture, loc("Admin_Api_IncompleteFmt"), cells, lost) : null;

            return new Presentation(availabilityLine, availabilityLevel, p95Line, p95Level, countsLine, windowLine, incompleteLine);
        }

        /// <summary>A bucket count the server could not tell is shown as a dash — reading it as «0» would be a quiet day
        /// manufactured from an unreadable report.</summary>
        private static string Show(long? value) => value?.ToString(CultureInfo.CurrentCulture) ?? "—";
    }
}
