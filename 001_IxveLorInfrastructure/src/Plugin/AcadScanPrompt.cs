namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>Правила вопроса о сканировании %ProgramData%.</summary>
    public static partial class AcadScanPrompt
    {
        /// <summary>
        /// Есть о чём спросить: при открытой панели — спросить сразу, при скрытом запуске и
        /// перепроверке по регистрации плагина — уведомить в трее.
        /// </summary>
        public static AcadScanStartupAction StartupActionFor(AcadScanPromptDecision decision, bool mayAsk)
        {
            if (decision is null || decision.Kind == AcadScanPromptKind.None)
                return AcadScanStartupAction.None;
            return mayAsk ? AcadScanStartupAction.AskNow : AcadScanStartupAction.Notify;
        }
    }
}
