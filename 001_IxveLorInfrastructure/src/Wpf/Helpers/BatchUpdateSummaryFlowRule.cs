/*
 * A batch update gets only a summary unless at least one update succeeded and MSI updates were
 * involved. In that case it restarts directly, or shows the summary before restarting when some
 * failed.
 */
namespace IxveLor.Infrastructure.Wpf.Helpers;

public static class BatchUpdateSummaryFlowRule
{
    public static BatchUpdateSummaryFlow Decide(int updated, int failed, bool hasMsiUpdates)
    {
        if (updated <= 0 || !hasMsiUpdates)
        {
            return BatchUpdateSummaryFlow.SummaryOnly;
        }

        return failed <= 0
            ? BatchUpdateSummaryFlow.RestartOnly
            : BatchUpdateSummaryFlow.SummaryThenRestart;
    }
}
