using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Security;
using IxveLor.Tests.ApiClient;
using Xunit;

namespace IxveLor.Tests.Auth;

[Collection("Connectivity")]
public class AuthServiceTests : IDisposable
{
    /// <summary>
    /// One user body serves the login, 2FA and /me responses. Its Owner role is what makes
    /// IsAccountOwner true.
    /// </summary>
    private const string User = "{\"id\":\"7d1c3f8e-1111-4222-8333-944455556666\",\"email\":\"ann@example.test\",\"displayName\":\"Ann\",\"accountRole\":\"Owner\"}";
    /// <summary>
    /// Each instance gets its own directory, which Dispose deletes, so stored tokens never carry
    /// over between tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ixvelor-auth-" + Guid.NewGuid().ToString("N"));

    private static (AuthService Service, AuthApiClient Client) Panel(string baseUrl, ITokenStorage storage)
    {
        var client = new AuthApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = baseUrl, TimeoutSeconds = 10 }));
        return (new AuthService(client, storage), client);
    }

    [Fact]
    public async Task SignIn_ThenAutoSignInFromTheStoredTokens()
    {
        // Login succeeds only with password "pw", and /me answers only for token a1. A restored
        // session therefore proves the stored token was used.
        using var server = new LoopbackApi()
            .On("POST /api/auth/login", (_, body) => body.Contains("\"password\":\"pw\"")
                ? (200, "{\"accessToken\":\"a1\",\"refreshToken\":\"r1\",\"expiresIn\":600,\"user\":" + User + "}")
                : (401, "{\"code\":\"INVALID_CREDENTIALS\"}"))
            .On("GET /api/auth/me", (req, _) => req.Headers["Authorization"] == "Bearer a1" ? (200, User) : (401, null));
        var storage = new SecureTokenStorage(Path.Combine(_dir, "auth.user.token"));

        var (first, firstClient) = Panel(server.BaseUrl, storage);
        var login = await first.LoginAsync("ann@example.test", "pw", rememberMe: true);
        Assert.True(login.IsSuccess);
        Assert.Equal("Ann", firstClient.CurrentUser?.DisplayName);

        // The next start of the panel: a new client finds the session in the same storage.
        CurrentUserContext.Current.Clear();
        // This is a new storage object over the same file, so nothing is shared in memory with the
        // first panel.
        var (next, nextClient) = Panel(server.BaseUrl, new SecureTokenStorage(Path.Combine(_dir, "auth.user.token")));
        var restored = await next.TryAutoLoginAsync();

        Assert.True(restored.IsSuccess);
        Assert.Equal("ann@example.test", restored.User?.Email);
        Assert.True(CurrentUserContext.Current.IsAuthenticated);
        Assert.True(CurrentUserContext.Current.IsAccountOwner);
        Assert.Contains("GET /api/auth/me Bearer a1", server.Log);
    }

    [Fact]
    public async Task SecondFactor_SignsIn_AndASessionNotRememberedLeavesNoStoredTokens()
    {
        using var server = new LoopbackApi()
            .On("POST /api/auth/login", (_, _) => (200, "{\"requires2fa\":true,\"twoFactorToken\":\"t2\"}"))
            .On("POST /api/auth/2fa/login", (_, body) => body.Contains("\"twoFactorToken\":\"t2\"") && body.Contains("\"code\":\"123456\"")
                ? (200, "{\"accessToken\":\"a2\",\"refreshToken\":\"r2\",\"expiresIn\":600,\"user\":" + User + "}")
                : (400, "{\"code\":\"INVALID_CODE\"}"));
        var storage = new SecureTokenStorage(Path.Combine(_dir, "auth.user.token"));
        // Existing tokens are stored first. A login that is not remembered must remove them, not
        // just skip writing new ones.
        storage.SaveTokens("old", "old", DateTime.UtcNow.AddMinutes(5));
        var (service, _) = Panel(server.BaseUrl, storage);

        var first = await service.LoginAsync("ann@example.test", "pw", rememberMe: false);
        Assert.False(first.IsSuccess);
        Assert.True(first.Requires2fa);

        // Both the two-factor token from the first step and the code must match.
        var verified = await service.Verify2faLoginAsync(first.TwoFactorToken!, "123456", rememberMe: false);
        Assert.True(verified.IsSuccess);
        // The session lives in memory only.
        Assert.Equal("a2", CurrentUserContext.Current.AccessToken);
        Assert.Null(storage.LoadTokens());
    }

    [Fact]
    public async Task AutoSignIn_RefusedSessionIsDeleted_UnreachableServerKeepsIt()
    {
        var storage = new SecureTokenStorage(Path.Combine(_dir, "auth.user.token"));
        storage.SaveTokens("a1", "r1", DateTime.UtcNow.AddMinutes(5));

        // Nothing listens on a free port, so the request fails at the transport level. The session
        // is kept and marked offline.
        var (offline, _) = Panel($"http://127.0.0.1:{LoopbackApi.FreePort()}", storage);
        var unreachable = await offline.TryAutoLoginAsync();
        Assert.False(unreachable.IsSuccess);
        Assert.True(offline.IsOfflineSession);
        Assert.NotNull(storage.LoadTokens());

        // Both /me and refresh answer 401, which is a refusal by the server, so the stored tokens
        // are deleted.
        using var server = new LoopbackApi()
            .On("GET /api/auth/me", (_, _) => (401, null))
            .On("POST /api/auth/refresh", (_, _) => (401, null));
        var (online, _) = Panel(server.BaseUrl, storage);
        var refused = await online.TryAutoLoginAsync();
        Assert.False(refused.IsSuccess);
        Assert.Null(storage.LoadTokens());
    }

    public void Dispose()
    {
        // The user context is process-wide. Clearing it keeps the next test from seeing this
        // test's session.
        CurrentUserContext.Current.Clear();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }
}
