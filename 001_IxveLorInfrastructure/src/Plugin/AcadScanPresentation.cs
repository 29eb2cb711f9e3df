/*
 * Maps a scan reading and the recorded user choice to what the settings page shows. That covers
 * the toggle state (on, off or indeterminate), whether toggling means anything, a localization key
 * for the status line and, for the mixed state only, a comma-separated list of versions that need
 * attention. Version names and blocked-product descriptions come from caller-supplied delegates,
 * so this class holds no display text of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>Как показать настройку сканирования %ProgramData% в настройках панели.</summary>
    public sealed class AcadScanPresentation
    {
        /// <summary>Состояние переключателя; null — ни «вкл», ни «выкл» (смешанное).</summary>
        public bool? ToggleChecked { get; init; }

        /// <summary>Имеет ли смысл переключение (есть AutoCAD 2026+).</summary>
        public bool ToggleMeaningful { get; init; }

        /// <summary>Ключ строки состояния.</summary>
        public string StatusLocKey { get; init; } = string.Empty;

        /// <summary>Аргумент строки состояния (перечень версий); null — строка без аргумента.</summary>
        public string? VersionsArgument { get; init; }

        public static AcadScanPresentation From(
            AcadProgramDataScan.Reading scan,
            AcadScanUserChoiceReader.Reading choice,
            Func<string, string> unknownVersion,
            Func<AcadProgramDataScan.BlockedProduct, string> describeBlocked)
        {
            if (scan is null) throw new ArgumentNullException(nameof(scan));
            // With no modern AutoCAD, ToggleChecked stays null, ToggleMeaningful stays false and
            // no argument is produced.
            if (scan.State == AcadProgramDataScanState.NoModernAutoCad)
                return new AcadScanPresentation { StatusLocKey = "Settings_AcadScan_StatusNoAutoCad" };

            // Known series use the AutoCadSeries display name. Unknown codes go through the
            // unknownVersion callback.
            string Name(string code) => AutoCadSeries.TryGetDisplayName(code, out var name) && name is not null
                ? name : unknownVersion(code);
            var notes = new List<string>();
            // Notes list the series with no setting first, then the blocked products. The list is
            // built for every state, but only the mixed branch uses it. Example:
            // SeriesWithoutValue [R26.0] plus one blocked product give "name of R26.0, description
            // of that product".
            notes.AddRange(scan.SeriesWithoutValue.Select(Name));
            notes.AddRange(scan.BlockedProducts.Select(describeBlocked));

            return scan.State switch
            {
                AcadProgramDataScanState.Enabled => new AcadScanPresentation
                {
                    ToggleChecked = true, ToggleMeaningful = true, StatusLocKey = "Settings_AcadScan_StatusEnabled",
                },
                AcadProgramDataScanState.Disabled => new AcadScanPresentation
                {
                    ToggleChecked = false, ToggleMeaningful = true,
                    StatusLocKey = choice?.Choice == AcadScanUserChoice.DisabledByUser
                        ? "Settings_AcadScan_StatusDisabledByUser" : "Settings_AcadScan_StatusDisabled",
                },
                AcadProgramDataScanState.NotConfigured => new AcadScanPresentation
                {
                    ToggleChecked = false, ToggleMeaningful = true, StatusLocKey = "Settings_AcadScan_StatusNotConfigured",
                },
                _ => new AcadScanPresentation
                {
                    ToggleChecked = null, ToggleMeaningful = true, StatusLocKey = "Settings_AcadScan_StatusMixedFmt",
                    VersionsArgument = string.Join(", ", notes),
                },
            };
        }
    }
}
