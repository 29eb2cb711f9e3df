/*
 * Turns a health report into one log line: a heading chosen from the report's flags, then every
 * finding that is not Ok, then any missing points.
 */
namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>
///     Однострочная сводка отчета о здоровье установки.
/// </summary>
public static class InstallationIntegrityLog
{
    /// <summary>Компактный журнал одной строкой.</summary>
    public static string Describe(InstallationIntegrityReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Precedence is Broken, then DisabledByHarness, then Incomplete; only a report with none
        // of these gets the healthy heading.
        var heading = report.Broken ? "сломано"
            : report.DisabledByHarness ? "выключено обвязкой"
            : report.Incomplete ? "не измерено" : "исправно";

        var text = new System.Text.StringBuilder("[INV-HEALTH] ").Append(heading)
            .Append('.');
        // Each finding is written as Point=Status, then an optional (detail), then an optional
        // [path], then a semicolon.
        foreach (var finding in report.Findings.Where(a => a.Status != InstallationIntegrityStatus.Ok))
        {
            text.Append(' ').Append(finding.Point).Append('=').Append(finding.Status);
            if (!string.IsNullOrWhiteSpace(finding.Detail))
            {
                text.Append(" (").Append(finding.Detail).Append(')');
            }
            if (!string.IsNullOrWhiteSpace(finding.Path))
            {
                text.Append(" [").Append(finding.Path).Append(']');
            }
            text.Append(';');
        }

        // Missing points are joined with commas after a single missing= label.
        if (report.MissingPoints.Count > 0)
        {
            text.Append(" missing=").Append(string.Join(",", report.MissingPoints)).Append(';');
        }

        return text.ToString();
    }
}
