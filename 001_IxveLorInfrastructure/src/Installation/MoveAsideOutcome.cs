namespace IxveLor.Infrastructure.Installation
{
    /// <summary>
    /// Result of trying to move a directory aside with retries.
    /// </summary>
    public sealed class MoveAsideOutcome
    {
        public bool Success { get; internal set; }
        public System.Exception Error { get; internal set; }
        public int Attempts { get; internal set; }
        /// <summary>
        /// One entry is added per pause asked for between attempts; the list is read-only but its
        /// contents can change.
        /// </summary>
        public System.Collections.Generic.List<System.TimeSpan> RetryPausesRequested { get; } = new();
    }
}
