namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Итог одного прогона самолечения продуктовой сборки: что проверялось и чем кончилось.
/// </summary>
public sealed record ManifestHealReport(
    string Slug,
    Guid ProductId,
    string Outcome,
    IReadOnlyList<string> MissingModules);
