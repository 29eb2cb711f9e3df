namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// The once-per-session latch for the expired-credential Sign-in notice.
/// A 403 <c>token_expired</c> REFRESH body means the session
/// can never be refreshed — the host uninstalls and the BackendHttpStatus card
/// posts its informational banner exactly once; the next card replays that
/// retained 'Action Required' state without a second banner. The latch lives
/// host-side (this gateway) rather than on the shared card-ViewModel seed so it
/// holds across every card the host hosts in both hosts. Lock-free: the gateway
/// consume path is thread-agnostic (any HTTP caller thread).
/// </summary>
public sealed class SignInNotice
{
    /// <summary>
    /// 0 means the notice is unclaimed and 1 means it has been claimed; it is written only through
    /// Interlocked.Exchange, so concurrent claimers cannot both see 0.
    /// </summary>
    private int _shown;

    /// <summary>
    /// Atomically claims the notice. True exactly once per arm — the first
    /// expired-credential 403 after app start / reset; false on every later one
    /// until <see cref="Rearm"/>.
    /// </summary>
    public bool TryClaim() => Interlocked.Exchange(ref _shown, 1) == 0;

    /// <summary>
    /// Re-arms the notice for the next credential expiry — called on sign-in
    /// reset and on a successful keep-in-loop refresh (the session is valid again).
    /// </summary>
    public void Rearm() => Interlocked.Exchange(ref _shown, 0);
}
