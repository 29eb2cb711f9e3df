namespace IxveLor.Infrastructure;

/// <summary>
/// Строки, вынесенные из кода. Члены с хешированными именами — скрытая таблица: её текста
/// в репозитории нет, поэтому каждый держит лишь свой символ из частной области Unicode. Ключи локализации равны своим именам.
/// </summary>
public static class Strings
{
    public const string ShellSdkVersion = "ShellSdkVersion";
    public const string ShellConnectionOnline = "ShellConnectionOnline";
    public const string ShellConnectionOffline = "ShellConnectionOffline";

    public static readonly string IxveLor_Infrastructure_Diagnostics_EnvironmentSnapshotSources_000 = "\uF000";
    public static readonly string IxveLor_Infrastructure_Diagnostics_EnvironmentSnapshotSources_001 = "\uF001";
    public static readonly string IxveLor_Infrastructure_Diagnostics_EnvironmentSnapshotSources_002 = "\uF002";
    public static readonly string IxveLor_Infrastructure_Plugin_AutodeskBundlePaths_000 = "\uF003";
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_000 = "\uF004";
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_001 = "\uF005";
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_002 = "\uF006";
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_003 = "\uF007";
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_004 = "\uF008";
    public static readonly string IxveLor_Infrastructure_Diagnostics_ProductKeyUnknownReport_000 = "\uF009";
    public static readonly string IxveLor_Infrastructure_Diagnostics_ProductKeyUnknownReport_001 = "\uF00A";
    public static readonly string IxveLor_Infrastructure_Diagnostics_ProductKeyUnknownReport_002 = "\uF00B";
}
