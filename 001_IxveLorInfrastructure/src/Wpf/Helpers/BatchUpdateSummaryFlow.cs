namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>Что показать после пакетного обновления: сводку, просьбу перезапуска или то и другое.</summary>
public enum BatchUpdateSummaryFlow
{
    SummaryOnly,
    RestartOnly,
    SummaryThenRestart
}
