namespace IxveLor.Infrastructure.Manifests;

using IxveLor.Contracts.Manifests;

/// <summary>
/// The exporter's output: the v1 manifest plus the <see cref="Warnings"/> explaining what was
/// dropped to get there.
/// </summary>
/// <param name="Manifest">The manifest ready for <c>PlansManifestExport.ToJson</c>.</param>
/// <param name="Warnings">What the assembly had to drop (empty on a clean export).</param>
public sealed record PlansManifestExportResult(
    PlansManifestV1 Manifest,
    IReadOnlyList<ExportWarning> Warnings)
{
    /// <summary>
    /// Limit rows with a <c>LimitType</c> the v1 schema cannot express (MaxPerCall/MaxPerDay/
    /// MaxPerMonth) — each such row was left out of its (feature, plan) limits.
    /// </summary>
    public IReadOnlyList<ExportWarning> SkippedLimits =>
        Warnings.Where(static w => w.Kind == ExportWarningKind.LimitNotExpressible).ToList();
}
