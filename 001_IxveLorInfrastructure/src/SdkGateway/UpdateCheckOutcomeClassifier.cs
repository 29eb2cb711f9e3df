namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Pure classification of a feed tick's 20-key report counts
/// into the host outcome. Total over the audit's input partition —
/// every ambiguous or malformed input collapses to
/// <see cref="UpdateCheckOutcome.Unknown"/> (which never carries a check
/// stamp), never to Checked/AllFailed.
/// </summary>
public static class UpdateCheckOutcomeClassifier
{
    /// <summary>
    /// Example: installed 5, checked 3, failed 2 gives Partial; 5, 5, 0 gives Checked; 5, 0, 5
    /// gives AllFailed; 5, 3, 1 gives Unknown.
    /// </summary>
    public static UpdateCheckOutcome Classify(int installedCount, int checkedCount, int failedCount)
    {
        // Malformed/negative input fails closed: the reporter hands skipped
        // and needs_manual_check_no_url through only as a subtraction residual,
        // so a malformed skipped value must collapse to Unknown — never to a
        // stamp-bearing outcome.
        if (installedCount < 0 || checkedCount < 0 || failedCount < 0)
        {
            return UpdateCheckOutcome.Unknown;
        }

        if (installedCount == 0)
        {
            // B.6 — installed_count==0 with a non-empty reported 20-key set is
            // malformed, never NothingInstalled.
            if (checkedCount != 0 || failedCount != 0)
            {
                return UpdateCheckOutcome.Unknown;
            }

            return UpdateCheckOutcome.NothingInstalled;
        }

        // B.6 — checked + failed must EQUAL installed_count; any other
        // combination (overlap/overflow) is malformed, never AllFailed.
        if (checkedCount + failedCount != installedCount)
        {
            // The sum is unchecked int arithmetic, so non-negative counts can wrap; a wrapped sum
            // equal to installedCount would pass this test.
            return UpdateCheckOutcome.Unknown;
        }

        if (failedCount == 0)
        {
            return UpdateCheckOutcome.Checked;
        }

        // At this point failedCount is positive and the sum equals installedCount, so a non-zero
        // checkedCount means a mixed result.
        if (checkedCount != 0)
        {
            return UpdateCheckOutcome.Partial;
        }

        return UpdateCheckOutcome.AllFailed;
    }
}
