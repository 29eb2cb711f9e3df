namespace IxveLor.Infrastructure.Security;

/// <summary>Where a remembered session keeps its tokens between runs.</summary>
public interface ITokenStorage
{
    void SaveTokens(string accessToken, string refreshToken, DateTime expiresAt);

    /// <summary>The stored tokens, or null when none are stored or they cannot be read.</summary>
    TokenData? LoadTokens();

    void ClearTokens();
}

/// <summary>A stored session: access token, refresh token and the access token's expiry (UTC).</summary>
public sealed class TokenData
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }

    /// <summary>When the tokens were written (UTC), i.e. when the server last confirmed the session.</summary>
    public DateTime SavedAt { get; set; }
}
