using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>The result of measuring the installation: one <see cref="InstallationIntegrityFinding"/> per <see cref="InstallationIntegrityPoint"/> that was measured. A point missing from the report was not answered; a point answered <see cref="InstallationIntegrityStatus.NotMeasured"/> was asked and could not be answered — both are told apart from <see cref="InstallationIntegrityStatus.Broken"/>.</summary>
public sealed class InstallationIntegrityReport
{
    private readonly IReadOnlyList<InstallationIntegrityFinding> _findings;

    public InstallationIntegrityReport(IEnumerable<InstallationIntegrityFinding> findings)
    {
        ArgumentNullException.ThrowIfNull(findings);
        // Copied once so the derived properties below always read the same findings, whatever the
        // caller does with its sequence afterwards.
        _findings = findings.ToList();
    }

    public IReadOnlyList<InstallationIntegrityFinding> Findings => _findings;

    /// <summary>The points the measurement answered nothing for — empty when every point of the enum was measured.</summary>
    public IReadOnlyList<InstallationIntegrityPoint> MissingPoints =>
        Enum.GetValues<InstallationIntegrityPoint>().Where(ReportContainsOnlyOtherPoints).ToList();

    /// <summary>Any measured <see cref="InstallationIntegrityStatus.Broken"/> point.</summary>
    public bool Broken => Findings.Any(finding => finding.Status == InstallationIntegrityStatus.Broken);

    /// <summary>The broken points, in the order of the findings.</summary>
    public IReadOnlyList<InstallationIntegrityPoint> BrokenPoints =>
        Findings.Where(finding => finding.Status == InstallationIntegrityStatus.Broken)
            .Select(finding => finding.Point)
            .ToList();

    /// <summary>Nothing measured broken, but a point is missing or could not be measured.</summary>
    public bool Incomplete => !Broken && (MissingPoints.Count > 0 || Findings.Any(finding => finding.Status
        is InstallationIntegrityStatus.Unknown or InstallationIntegrityStatus.NotMeasured));

    /// <summary>The measurement was switched off by the harness, so nothing was measured this session.</summary>
    public bool DisabledByHarness => Findings.Any(finding => finding.Status == InstallationIntegrityStatus.DisabledByHarness);

    /// <summary>Nothing broken, nothing incomplete, nothing missing and the measurement not switched off.</summary>
    public bool Healthy => !Broken && !Incomplete && !DisabledByHarness && MissingPoints.Count == 0;

    /// <summary>How the measurement answered a point — Unknown when it was not measured at all.</summary>
    public InstallationIntegrityStatus StatusOf(InstallationIntegrityPoint point) =>
        Findings.FirstOrDefault(finding => finding.Point == point)?.Status ?? InstallationIntegrityStatus.Unknown;

    /// <summary>Was the point asked at all this run — a point answered NotMeasured counts too.</summary>
    public bool WasAsked(InstallationIntegrityPoint point) => Findings.Any(finding => finding.Point == point);

    /// <summary>
    /// True when no finding names the point, so it lands in MissingPoints; with no findings every
    /// point of the enum is missing.
    /// </summary>
    private bool ReportContainsOnlyOtherPoints(InstallationIntegrityPoint point) =>
        Findings.All(finding => finding.Point != point);
}
