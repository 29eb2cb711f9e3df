using System.Collections.Generic;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
/// Builds the completion-notice text for the web-app package update, and the item lines inside
/// its failure detail log.
/// </summary>
public static class UpdateSummaryText
{
    /// <summary>Which title to show once the whole-screen update wait finishes.</summary>
    public enum OutcomeTitle
    {
        /// <summary>正常终了</summary>
        Completed,

        /// <summary>更新不要</summary>
        NotNeeded,

        /// <summary>更新未完了</summary>
        NotCompleted,
    }

    /// <summary>
    /// Appends one formatted item line per failure.
    /// </summary>
    public static string AppendFailureDetails(
        string baseMessage,
        IReadOnlyList<(string Item, string Reason)> failures,
        string itemLineFormat)
    {
        // With nothing to list, the base message is returned untouched.
        if (failures.Count == 0)
        {
            return baseMessage;
        }

        // Lines are joined without a separator, so the format must supply its own line break; its
        // {0} is the item and {1} the reason.
        return baseMessage + string.Concat(failures.Select(
            f => string.Format(itemLineFormat, f.Item, f.Reason)));
    }

    /// <summary>
    /// Chooses the completion-notice title from what the wait found.
    ///
    /// Once at least one package has been brought to date, it reads as
    /// <see cref="OutcomeTitle.Completed"/> regardless of any failures;
    /// only when nothing was updated does it fall back to
    /// <see cref="OutcomeTitle.NotNeeded"/> / <see cref="OutcomeTitle.NotCompleted"/>.
    /// </summary>
    public static OutcomeTitle ChooseTitle(int updated, int failed)
    {
        // Any update at all outranks failures: 1 updated and 5 failed still reads as Completed.
        if (updated > 0)
        {
            return OutcomeTitle.Completed;
        }

        // A negative failure count is treated like zero and reads as NotNeeded.
        return failed <= 0 ? OutcomeTitle.NotNeeded : OutcomeTitle.NotCompleted;
    }
}
