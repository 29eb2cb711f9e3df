namespace IxveLor.Infrastructure;

/// <summary>
/// Строки, вынесенные из кода. Члены с хешированными именами — скрытая таблица: её текста
/// в репозитории нет, поэтому они пусты. Ключи локализации равны своим именам.
/// </summary>
public static class Strings
{
    public const string ShellSdkVersion = "ShellSdkVersion";
    public const string ShellConnectionOnline = "ShellConnectionOnline";
    public const string ShellConnectionOffline = "ShellConnectionOffline";

    public static readonly string IxveLor_Infrastructure_Diagnostics_EnvironmentSnapshotSources_000 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_EnvironmentSnapshotSources_001 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_EnvironmentSnapshotSources_002 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Plugin_AutodeskBundlePaths_000 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_000 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_001 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_002 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_003 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_FailureFunnel_004 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_ProductKeyUnknownReport_000 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_ProductKeyUnknownReport_001 = string.Empty;
    public static readonly string IxveLor_Infrastructure_Diagnostics_ProductKeyUnknownReport_002 = string.Empty;
}
