namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Thread-discipline helper: marshals a gateway entry point's
/// shared-ViewModel WRITE onto the gateway's captured UI thread. Implicit
/// refresh fires on an arbitrary caller thread, so it must route through this
/// rather than blocking any thread — the REST endpoint uses the non-blocking
/// Post overload (never a caller-blocking Send). With no captured context the
/// action runs inline. A dispatch fault (captured context torn down) is routed
/// to the advisory catch-exempt boundary via <paramref name="onFault"/> —
/// never a thrown HTTP failure.
/// </summary>
public static class UiDispatch
{
    /// <summary>Posts <paramref name="action"/> to the captured UI thread, or runs it inline when no context was captured.</summary>
    public static void Run(SynchronizationContext? uiContext, Action action, Action<Exception>? onFault = null)
    {
        // The null check comes before the context test, so a null action throws on both paths
        // rather than only on the inline path.
        ArgumentNullException.ThrowIfNull(action);
        if (uiContext is null)
        {
            // Inline execution runs on the caller's thread and is outside the try block, so an
            // exception from the action propagates to the caller instead of reaching onFault.
            action();
            return;
        }

        // Only a failure of Post itself is caught here; an exception thrown later by the posted
        // action surfaces on the UI context, not through onFault.
        try
        {
            // Posted, never Send: the HTTP endpoint must not block on a host UI
            // thread (lock-contention deadlock risk); the UI-side WRITE simply
            // lands when the posted callback runs.
            uiContext.Post(static state => ((Action)state!)(), action);
        }
        catch (Exception ex)
        {
            // A torn-down captured context / faulted queue must never surface
            // as a thrown HTTP failure — the boundary logs it.
            if (onFault is not null)
            {
                // With no onFault supplied, a dispatch failure is swallowed and the action never
                // runs.
                onFault(ex);
            }
        }
    }

    /// <summary>
    /// This is reference equality with the current context, so a different context wrapping the
    /// same thread still reports false.
    /// </summary>
    public static bool IsOnCapturedThread(SynchronizationContext? uiContext)
        => uiContext is not null && SynchronizationContext.Current == uiContext;
}
