namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>
    /// The heartbeat's break/recovery decision, factored out of the heartbeat
    /// loop so the double-bridge guarantee can be tested without driving a
    /// live pipe.
    /// </summary>
    /// <remarks>
    /// The guarantee the loop must honour: the platform hears about a broken
    /// pipe at most once per (re)connection. OnLost() publishes
    /// PanelLost one-shot, so a second OnLost() after the platform has already
    /// learned the panel is gone tears the whole dock down: Manage switched
    /// off while AutoCAD still runs and the session is intact, which is the
    /// "ability turns off" symptom in the field (2026-05-23).
    ///
    /// Pure on purpose. The loop's other half — whether a live 2 s client pipe
    /// holds off AcquirePanelConnection's 1 s connect probe during a panel
    /// rebuild — was measured: NamedPipeClientStream.Connect polls
    /// GetNamedPipeServerProcessId and returns on the first hit rather than
    /// sleeping out the 1 s tick, so a rebuilding panel whose server loop is
    /// still alive holds the probe off inside the loop's own 1.5 s heartbeat
    /// timeout. The loop's remaining risk is therefore narrower than first
    /// feared: only a panel that has already torn its server loop down — a
    /// panel unloaded but not rebuilt — can let the probe succeed, and the
    /// platform hears that as ENDED, which is what OnLost means anyway.
    /// </remarks>
    public static class HeartbeatLossPolicy
    {
        /// <summary>
        /// Consecutive no-answer pings, in a row, before the platform is told
        /// the panel is gone rather than asked again.
        /// </summary>
        /// <remarks>
        /// More than 1 for one reason: the first no-answer ping after
        /// AcquirePanelConnection hands back an already-connected client pipe
        /// reproduced a 1-of-6 spurious "panelError" in the PublishColors
        /// round-trip probe (2026-05-23, the same stanza verified on a clean
        /// panelLost run). One blip is noise; two in a row is a dead pipe.
        /// </remarks>
        public const int BreakAfterConsecutiveNoAnswer = 2;

        /// <summary>
        /// What the heartbeat loop must do now that <paramref name="reply"/>
        /// is the last ping's answer. <paramref name="breakReported"/> is
        /// true when OnLost has already run for this connection.
        /// </summary>
        public static PanelLossAction Decide(PanelReply reply, int consecutiveNoAnswer, bool breakReported)
        {
            // While the pipe stays silent, only the first count at or past the threshold reports
            // the break; once reported, further silence does nothing until recovery.
            if (reply == PanelReply.NoAnswer)
            {
                if (breakReported) return PanelLossAction.None;
                // With the threshold at 2, the first miss gives None and the second gives
                // ReportBreak.
                return consecutiveNoAnswer >= BreakAfterConsecutiveNoAnswer
                    ? PanelLossAction.ReportBreak
                    : PanelLossAction.None;
            }

            // Any answer, even an error, counts as the pipe being alive: recovery is reported only
            // when misses had been counted, and a clean run stays None.
            return consecutiveNoAnswer > 0
                ? PanelLossAction.ReportRecovery
                : PanelLossAction.None;
        }
    }
}
