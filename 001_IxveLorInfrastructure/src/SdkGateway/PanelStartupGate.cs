#nullable enable

namespace IxveLor.Infrastructure.SdkGateway
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Startup render gate: the panel asks this gate before showing any widget, and
    /// <see cref="MarkSettled"/> is called once the startup progress judgment concludes.
    /// </summary>
    public sealed class PanelStartupGate
    {
        /// <summary>
        /// One instance per process; its completion source never resets, so once released it stays
        /// released.
        /// </summary>
        private static readonly PanelStartupGate DefaultInstance = new PanelStartupGate();

        /// <summary>
        /// Continuations run asynchronously so MarkSettled on the UI thread does not run waiting
        /// widgets inline.
        /// </summary>
        private readonly TaskCompletionSource<bool> _settled = new(
            TaskCreationOptions.RunContinuationsAsynchronously
        );

        /// <summary>
        /// Process-wide gate. Widgets wait on this instance; the progress judgment
        /// signals it via <see cref="MarkSettled"/>.
        /// </summary>
        public static PanelStartupGate Default => DefaultInstance;

        /// <summary>
        /// True once <see cref="MarkSettled"/> was called.
        /// </summary>
        public bool IsSettled => _settled.Task.IsCompleted;

        /// <summary>
        /// Releases the gate. Safe to call from the UI thread; idempotent.
        /// </summary>
        public void MarkSettled() => _settled.TrySetResult(true);

        /// <summary>
        /// Resolves <c>true</c> once the gate is released, or <c>false</c> when
        /// <paramref name="timeout"/> elapsed (or the wait was cancelled) first.
        /// </summary>
        public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // Fast path skips allocating a linked source and a delay once the gate is already
            // open.
            if (_settled.Task.IsCompleted)
            {
                return true;
            }
            // Linked so the delay can be cancelled here without cancelling the caller's token.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A cancelled caller token ends the delay, so cancellation reports false instead of
            // throwing.
            var whenAny = await Task.WhenAny(_settled.Task, Task.Delay(timeout, linked.Token)).ConfigureAwait(false);
            if (whenAny == _settled.Task)
            {
                // Cancels the pending delay so its timer is released rather than left running
                // until the timeout.
                linked.Cancel();
                return true;
            }
            return false;
        }
    }
}
