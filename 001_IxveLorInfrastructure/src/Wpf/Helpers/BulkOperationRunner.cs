/*
 * The first RunAsync overload wraps a callback that has no failure code and forwards it to the
 * second overload, which does the work. That overload labels each item with its position, awaits
 * the callback and counts the result. It collects failed names with reasons and, in step, their
 * codes. Cancellation is checked only between items, so an item already running always finishes
 * and the remaining items are counted as not started. SummaryText formats the resulting Outcome
 * for display.
 */
using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
/// Runs the same async action once per item, one at a time, and tallies
/// successes and failures so a single failing item does not abort the rest.
/// </summary>
public static class BulkOperationRunner
{
    /// <summary>
    /// Every result from this overload carries a null code, and a default token is passed, so the
    /// run cannot be cancelled.
    /// </summary>
    public static async Task<Outcome> RunAsync<T>(
        IReadOnlyList<T> items,
        Func<T, string> queuedName,
        Func<T, string, Task<(bool Success, string Message)>> runAsync)
    {
        ArgumentNullException.ThrowIfNull(runAsync);

        // ConfigureAwait(true) resumes on the caller's synchronization context, such as the WPF
        // dispatcher, before the next item starts.
        return await RunAsync(items, queuedName, async (item, name) =>
        {
            (bool success, string message) = await runAsync(item, name).ConfigureAwait(true);
            return (success, message, (string?)null);
        }, default).ConfigureAwait(true);
    }

    public static async Task<Outcome> RunAsync<T>(
        IReadOnlyList<T> items,
        Func<T, string> queuedName,
        Func<T, string, Task<(bool Success, string Message, string? Code)>> runAsync,
        CancellationToken cancellationToken = default)
    {
        // The wrapper overload checks only runAsync, so null items or queuedName are caught here.
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(queuedName);
        ArgumentNullException.ThrowIfNull(runAsync);

        int success = 0;
        int fail = 0;
        var failures = new List<(string Name, string Reason)>();
        var failureCodes = new List<string?>();
        int count = items.Count;
        int notStarted = 0;

        for (int i = 0; i < items.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // With 5 items and cancellation seen before index 2, notStarted is 3, and the two
                // finished items keep their tallies.
                notStarted = count - i;
                break;
            }

            T item = items[i];
            string name = queuedName(item);
            // The third of 4 items named "X" gets the label "X (3 / 4)", and a lone item gets the
            // bare name. Only the callback sees the label; failures record the plain name.
            string queued = count > 1 ? $"{name} ({i + 1} / {count})" : name;

            try
            {
                (bool ok, string message, string? code) = await runAsync(item, queued).ConfigureAwait(true);
                if (ok)
                {
                    success++;
                }
                else
                {
                    fail++;
                    // A null message is replaced by the Failed code string, so a reason is never
                    // null.
                    failures.Add((name, message ?? IxveLor.Contracts.Operations.HostOperationCodes.Failed));
                    failureCodes.Add(code);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation thrown from inside the callback, is
                // recorded and counted as a failure with a null code, and the loop continues with
                // the next item.
                FailureFunnel.Record(ex, member: "Bulk operation item");
                fail++;
                failures.Add((name, ex.Message));
                failureCodes.Add(null);
            }
        }

        return new Outcome(success, fail, failures, failureCodes) { NotStartedCount = notStarted };
    }

    /// <summary>Maps a per-item failure to a user-facing reason.</summary>
    public static string FailureReason(string code, string? message) =>
        string.Equals(code, IxveLor.Contracts.Operations.HostOperationCodes.Busy, StringComparison.Ordinal)
            ? IxveLor.Infrastructure.Localization.LocalizationService.Instance[IxveLor.Infrastructure.Lib.LocalizationResourceKeys.OperationAlreadyRunning]
            : string.IsNullOrWhiteSpace(message) ? code ?? IxveLor.Contracts.Operations.HostOperationCodes.Failed : message;

    /// <summary>
    /// Formats the outcome text: success line, or partial line with failure details, plus an optional
    /// line for items that were not started.
    /// </summary>
    public static string SummaryText(
        Outcome outcome,
        string successFmt,
        string partialFmt,
        string failedLineFmt,
        string? stoppedLineFmt = null)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // With no failures, successFmt receives the success count as {0}. Otherwise partialFmt
        // receives successes as {0} and failures as {1}, and the failure list with failedLineFmt
        // goes to UpdateSummaryText.AppendFailureDetails.
        string text = !outcome.HasFailures
            ? string.Format(successFmt, outcome.SuccessCount)
            : UpdateSummaryText.AppendFailureDetails(
                string.Format(partialFmt, outcome.SuccessCount, outcome.FailCount),
                outcome.Failures,
                failedLineFmt);

        // The stopped line is appended only when items were skipped and a format was supplied. It
        // is joined with no separator, so any line break must come from the format itself.
        if (outcome.NotStartedCount <= 0 || stoppedLineFmt == null)
        {
            return text;
        }

        return text + string.Format(stoppedLineFmt, outcome.NotStartedCount);
    }

    /// <summary>
    /// Result of a batch run.
    /// </summary>
    public sealed class Outcome(
        int successCount,
        int failCount,
        IReadOnlyList<(string Name, string Reason)> failures,
        IReadOnlyList<string?> failureCodes)
    {
        public int SuccessCount { get; } = successCount;
        public int FailCount { get; } = failCount;
        public IReadOnlyList<(string Name, string Reason)> Failures { get; } = failures;
        public IReadOnlyList<string?> FailureCodes { get; } = failureCodes;
        /// <summary>
        /// HasFailures ignores NotStartedCount, so a cancelled run with no failures still uses the
        /// success format.
        /// </summary>
        public bool HasFailures => FailCount > 0;

        /// <summary>Outcome constructor without per-item failure codes (every failure code is <see langword="null"/>).</summary>
        public Outcome(int successCount, int failCount, IReadOnlyList<(string Name, string Reason)> failures)
            : this(successCount, failCount, failures, new string?[failures.Count])
        {
        }

        /// <summary>True when any failed item carried <paramref name="code"/> as its typed failure code.</summary>
        public bool AnyFailureWithCode(string code)
        {
            // The comparison is ordinal, and a null code argument matches any failure that was
            // recorded with a null code.
            foreach (string? failureCode in FailureCodes)
            {
                if (string.Equals(failureCode, code, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// The constructors leave this at 0; RunAsync sets it, and WithSuccessCount carries it
        /// over.
        /// </summary>
        public int NotStartedCount { get; init; }

        /// <summary>
        /// Copy of this outcome with <see cref="SuccessCount"/> replaced.
        /// </summary>
        public Outcome WithSuccessCount(int successCount) =>
            new(successCount, FailCount, Failures, FailureCodes) { NotStartedCount = NotStartedCount };
    }
}
