using System;

namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>
    /// Presence and registration policy values for AutoCAD's host side.
    /// </summary>
    /// <remarks>
    /// Kept apart from the presence task so the decisions are testable: this is
    /// the only plugin logic that decides the two things a Manage user sees.
    /// A dock that is never re-added, and a platform shown as collapsed while a
    /// live panel is still registered (the 2026-05-26 field report).
    /// </remarks>
    public static class PanelPresencePolicy
    {
        /// <summary>
        /// Consecutive register timeouts tolerated before the panel's death is
        /// reported and the task stops.
        /// </summary>
        /// <remarks>
        /// A single unexplained 10 s timeout and then collapse was observed in
        /// the field with no event in the log and no AutoCAD damage log, which
        /// is a .NET 8 WPF pause rather than a broken panel: the register pipe
        /// client on NetworkService exhausted an already-pending instance
        /// semaphore exactly as a closed dock would. Reporting that one blip as
        /// death is what collapsed the still-open panel, so only a run of
        /// misses is treated as death.
        /// </remarks>
        public const int RegisterAttemptsBeforeFailure = 3;

        /// <summary>
        /// True when an exception from the register step means the platform did
        /// not answer it, which pauses the presence task rather than faulting.
        /// </summary>
        /// <remarks>
        /// The named-pipe client throws the ordinary TimeoutException when no
        /// listener appears inside the window, so it is matched by its own type
        /// rather than its message. A live, unregistered panel merely needs
        /// re-probing, and MonitorAsync is that loop; faulting instead left the
        /// platform convinced the panel was gone while the panel believed it
        /// was registered, so the platform and the panel could never re-attach
        /// even though the collapsed panel was healthy underneath (measured
        /// 2026-05-23, platform.log: "panel online" with no further heartbeats).
        /// </remarks>
        public static bool IsPanelNotListening(Exception ex)
        {
            // A null exception is never read as a timeout, so the caller's ordinary fault path
            // handles it.
            if (ex == null)
            {
                return false;
            }
            if (ex is TimeoutException)
            {
                return true;
            }
            // AutoCAD 2025 wraps the client pipe's Task.Wait() timeout in
            // AggregateException ("One or more errors occurred") rather than
            // letting the bare TimeoutException reach the caller
            // (measured 2026-05-27, ACAD-F select.txt 17:55:30 dump). Without
            // this arm the same 10 s malfunction that parks the presence task
            // on every command is re-thrown as a live plugin fault and leaves
            // the dock showing "非活跃" while the panel says it registered
            // (2026-05-27).
            if (ex is AggregateException aggregate)
            {
                // Flatten unwraps nested aggregates, so a TimeoutException at any depth is found,
                // not only at the first level.
                foreach (Exception inner in aggregate.Flatten().InnerExceptions)
                {
                    if (inner is TimeoutException)
                    {
                        return true;
                    }
                }
            }
            // A single wrapper of any other type is checked one level deep only.
            return ex.InnerException is TimeoutException;
        }

        /// <summary>
        /// True when a consecutive-miss count has reached the failure
        /// threshold, and the report has not already gone out.
        /// </summary>
        /// <remarks>
        /// The one-shot report latch is load-bearing: acquiring a platform can
        /// fail inside TryAcquirePlatformRequestPipeAsync, which reports and
        /// then rethrows into the same catch that sees the following register
        /// timeout, and reporting twice is what the original code did.
        /// </remarks>
        public static bool ShouldReportRegisterFailure(int consecutiveMisses, bool alreadyReported)
        {
            // The latch wins over the count, so once reported, further misses never report again.
            if (alreadyReported)
            {
                return false;
            }
            // With the threshold at 3, misses 1 and 2 return false and the third returns true.
            return consecutiveMisses >= RegisterAttemptsBeforeFailure;
        }
    }
}
