/*
 * Decides whether to ask the user about scanning, and about which AutoCAD series. It uses the scan
 * reading, the recorded choice and the elevation refusals still in force. Series with a recorded
 * refusal or a live elevation refusal are removed before gaps are looked for. IsRecheckWorthy
 * separately tells whether the host AutoCAD is a modern one whose series is not yet enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.Infrastructure.Plugin
{
    public static partial class AcadScanPrompt
    {
        /// <summary>
        /// Решение о вопросе. Спрашиваются только версии без записанной настройки, без записанного
        /// отказа и без действующего отказа от повышения прав. Выбора ещё нет — «первый раз»,
        /// выбор есть — «новая версия».
        /// </summary>
        public static AcadScanPromptDecision Decide(
            AcadProgramDataScan.Reading scan,
            AcadScanUserChoiceReader.Reading choice,
            IReadOnlyCollection<string> elevationRefusals)
        {
            if (scan is null) throw new ArgumentNullException(nameof(scan));
            if (choice is null) throw new ArgumentNullException(nameof(choice));
            if (scan.ModernSeriesCount == 0)
                return AcadScanPromptDecision.Quiet("AutoCAD 2026+ не установлен");

            // Both refusal sources are merged into one set, ignoring case. A null
            // elevationRefusals is simply ignored.
            var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            skipped.UnionWith(choice.RefusedSeries);
            if (elevationRefusals is not null)
                skipped.UnionWith(elevationRefusals);

            var gap = scan.SeriesWithoutValue.Where(s => !skipped.Contains(s)).ToList();
            var uncovered = scan.UncoveredProducts.Where(p => !skipped.Contains(p.Series)).ToList();
            // The silence reason separates "nothing is missing at all" from "everything missing
            // was refused".
            if (gap.Count == 0 && uncovered.Count == 0)
                return AcadScanPromptDecision.Quiet(scan.SeriesWithoutValue.Count == 0 && scan.UncoveredProducts.Count == 0
                    ? "все версии настроены"
                    : "по оставшимся версиям записан отказ");

            // Series are ordered by parsed value, and a code that AutoCadSeries.Parse cannot read
            // sorts as 0, ahead of the rest. Example: no gap series and one uncovered product in
            // R25.1 give Series [R25.1] and GapSeries empty.
            var series = gap.Concat(uncovered.Select(p => p.Series))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => AutoCadSeries.Parse(s) ?? 0)
                .ToList();
            return new AcadScanPromptDecision
            {
                Kind = choice.Choice == AcadScanUserChoice.NotRecorded
                    ? AcadScanPromptKind.FirstTime
                    : AcadScanPromptKind.NewVersion,
                Series = series,
                GapSeries = gap,
                UncoveredNames = uncovered.Select(p => p.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            };
        }

        /// <summary>
        /// Стоит ли перепроверять по регистрации плагина: хост — AutoCAD 2026+, и его серии нет
        /// среди включённых.
        /// </summary>
        public static bool IsRecheckWorthy(string? hostReleaseCode, AcadProgramDataScan.Reading scan)
        {
            if (scan is null || string.IsNullOrWhiteSpace(hostReleaseCode))
                return false;
            if (!AutoCadSeries.IsAtLeast(hostReleaseCode, AcadProgramDataScan.MinimumSeries))
                return false;
            var host = AutoCadSeries.Parse(hostReleaseCode);
            // Parsed values are compared rather than strings, so the host counts as covered only
            // when some enabled series parses to the same value.
            return !scan.EnabledSeries.Any(s => AutoCadSeries.Parse(s) == host);
        }
    }
}
