/*
 * Zero or negative installs select the failure title key; otherwise the summary key.
 */
namespace IxveLor.Infrastructure.Wpf.Helpers;

public static class BatchInstallSummaryTitle
{
    public static string KeyFor(int installed)
        => installed <= 0 ? "BatchInstallFailTitle" : "BatchInstallSummaryTitle";
}
