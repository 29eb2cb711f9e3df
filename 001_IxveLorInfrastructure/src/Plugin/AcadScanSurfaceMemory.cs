using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>
    /// О чём в этом запуске панели уже спрашивали и о чём уже уведомляли: один и тот же вопрос
    /// (вид и набор версий) не повторяется.
    /// </summary>
    public sealed class AcadScanSurfaceMemory
    {
        private readonly object _lock = new();
        private readonly HashSet<string> _asked = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _notified = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>true — об этом ещё не спрашивали, и теперь это помечено.</summary>
        public bool TryMarkAsked(AcadScanPromptDecision decision) => TryMark(_asked, decision);

        /// <summary>true — об этом ещё не уведомляли, и теперь это помечено.</summary>
        public bool TryMarkNotified(AcadScanPromptDecision decision) => TryMark(_notified, decision);

        private bool TryMark(HashSet<string> marks, AcadScanPromptDecision decision)
        {
            if (decision is null) throw new ArgumentNullException(nameof(decision));
            if (decision.Kind == AcadScanPromptKind.None) return false;
            lock (_lock)
            {
                return marks.Add(KeyOf(decision));
            }
        }

        private static string KeyOf(AcadScanPromptDecision decision) =>
            decision.Kind + ":" + string.Join(",",
                decision.Series.Select(s => s.ToUpperInvariant()).Distinct().OrderBy(s => s, StringComparer.Ordinal));
    }
}
