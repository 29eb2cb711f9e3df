using System.Threading;

namespace IxveLor.Infrastructure.Plugin
{
    /// <summary>
    /// Один вопрос о сканировании за раз: вход занят, пока вопрос на экране и его исход
    /// записывается.
    /// </summary>
    public sealed class AcadScanAskGate
    {
        private int _busy;

        /// <summary>false — вопрос уже задаётся.</summary>
        public bool TryEnter() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;

        public void Exit() => Interlocked.Exchange(ref _busy, 0);
    }
}
