namespace IxveLor.Infrastructure.Manifests;

/// <summary>
/// Предупреждение о выгрузке.
/// </summary>
public sealed record ExportWarning(ExportWarningKind Kind, string Subject, string Detail, string PlanCode = "");

/// <summary>
/// Вид предупреждения о выгрузке.
/// </summary>
public enum ExportWarningKind
{
    /// <summary>
    /// Enum members are compared by name or value elsewhere; reordering changes the underlying
    /// numbers, which starts at zero here.
    /// </summary>
    Descriptor,

    Requisites,

    Workdays,

    Statutory,

    Bearer
}
