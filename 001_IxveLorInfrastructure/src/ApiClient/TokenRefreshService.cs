using System;
using IxveLor.Contracts.Dtos.Auth;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Event-Args für erfolgreich aktualisierte JWT-Tokens.
/// </summary>
public sealed class TokensRefreshedEventArgs : EventArgs
{
    /// <summary>
    /// Read-only after construction. The values are passed through unchecked and may be null or
    /// empty.
    /// </summary>
    public string AccessToken { get; }
    public string RefreshToken { get; }
    public DateTime ExpiresAt { get; }

    public TokensRefreshedEventArgs(string accessToken, string refreshToken, DateTime expiresAt)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        ExpiresAt = expiresAt;
    }
}

/// <summary>
/// Event-Args für endgültig abgelaufene Sessions (Refresh fehlgeschlagen o. Ä.).
/// </summary>
public sealed class SessionExpiredEventArgs : EventArgs
{
    /// <summary>
    /// True, wenn der Server den Refresh explizit abgelehnt hat.
    /// </summary>
    public bool WasRefreshRejected { get; }

    /// <summary>
    /// Pass false when the session ended without the server explicitly refusing the refresh.
    /// </summary>
    public SessionExpiredEventArgs(bool wasRefreshRejected)
    {
        WasRefreshRejected = wasRefreshRejected;
    }
}
