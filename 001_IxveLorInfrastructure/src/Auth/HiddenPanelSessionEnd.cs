using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Auth;

/// <summary>
/// The session was refused while the panel has no window: nobody would see the sign-in page, so
/// the session is signed out whole here (products in AutoCAD stop running on the tokens of an
/// account that was left). A visible panel handles the expiry in its own window.
/// </summary>
public sealed class HiddenPanelSessionEnd
{
    private readonly Func<bool> _isPanelVisible;
    private readonly Func<CancellationToken, Task> _logout;

    public HiddenPanelSessionEnd(Func<bool> isPanelVisible, Func<CancellationToken, Task> logout)
    {
        _isPanelVisible = isPanelVisible ?? throw new ArgumentNullException(nameof(isPanelVisible));
        _logout = logout ?? throw new ArgumentNullException(nameof(logout));
    }

    /// <summary>Signs out when the panel is hidden; true when it did.</summary>
    public async Task<bool> HandleAsync(SessionExpiredEventArgs e, CancellationToken ct = default)
    {
        if (_isPanelVisible()) return false;
        await _logout(ct).ConfigureAwait(false);
        return true;
    }
}
