using IxveLor.Infrastructure.ApiClient;
using Xunit;

namespace IxveLor.Tests.ApiClient;

// The connectivity verdict is process-wide: the "Connectivity" collection runs these one after another.
[Collection("Connectivity")]
public class IxveLorApiClientTests
{
    private static IxveLorApiClient Client(string baseUrl) => new(new ApiClientConfiguration { BaseUrl = baseUrl, TimeoutSeconds = 10 });

    [Fact]
    public async Task Success_IsReadThroughAnExistingClient()
    {
        using var server = new LoopbackApi().On("GET /api/user/favorites/count", (_, _) => (200, "{\"count\":3}"));
        var favorites = new FavoritesApiClient(Client(server.BaseUrl));

        var result = await favorites.GetFavoritesCountAsync();

        Assert.True(result.IsSuccess);
        Assert.Equal(3, result.Data);
        Assert.Equal(ConnectivityState.Online, ConnectivityMonitor.Instance.State);
    }

    [Fact]
    public async Task ErrorBody_GivesCodeMessageRetryAfterAndSignedDenial()
    {
        using var server = new LoopbackApi().On("POST /api/user/team/invite", (_, _) => (429,
            "{\"type\":\"about:blank\",\"title\":\"Too many\",\"status\":429,\"detail\":\"Slow down\",\"code\":\"RATE_LIMIT_EXCEEDED\"," +
            "\"signedDenial\":{\"signedPayload\":\"p\",\"signature\":\"s\",\"keyVersion\":2}}"));
        server.Headers["Retry-After"] = "30";

        var response = await Client(server.BaseUrl).PostAsync<object>("/api/user/team/invite", new { email = "a@b.c" });

        Assert.False(response.IsSuccess);
        Assert.Equal(429, response.StatusCode);
        Assert.Equal("RATE_LIMIT_EXCEEDED", response.ErrorCode);
        Assert.Equal("Slow down", response.ErrorMessage);
        Assert.Equal(TimeSpan.FromSeconds(30), response.RetryAfter);
        Assert.Equal(2, response.SignedDenial?.KeyVersion);
    }

    [Fact]
    public async Task TransportFailure_IsStatusZeroNetworkErrorAndOffline()
    {
        var response = await Client($"http://127.0.0.1:{LoopbackApi.FreePort()}").GetAsync<object>("/api/user/team");

        Assert.False(response.IsSuccess);
        Assert.Equal(0, response.StatusCode);
        Assert.Equal(TransportFailure.NetworkErrorCode, response.ErrorCode);
        Assert.Equal(ConnectivityState.Offline, ConnectivityMonitor.Instance.State);
    }

    [Fact]
    public async Task ExpiredAccessToken_IsRenewedOnceAndTheCallRepeated()
    {
        var refreshes = 0;
        using var server = new LoopbackApi()
            .On("GET /api/user/team", (req, _) => req.Headers["Authorization"] == "Bearer new" ? (200, "{}") : (401, null))
            .On("POST /api/auth/refresh", (_, body) =>
            {
                Interlocked.Increment(ref refreshes);
                return body.Contains("\"refreshToken\":\"r1\"")
                    ? (200, "{\"accessToken\":\"new\",\"refreshToken\":\"r2\",\"expiresIn\":600}")
                    : (401, null);
            });
        var api = Client(server.BaseUrl);
        api.SetTokens("old", "r1", DateTime.UtcNow.AddMinutes(5));
        TokensRefreshedEventArgs? renewed = null;
        api.TokensRefreshed += (_, e) => renewed = e;

        var response = await api.GetAsync<object>("/api/user/team");

        Assert.True(response.IsSuccess);
        Assert.Equal(1, refreshes);
        Assert.Equal("r2", renewed?.RefreshToken);
        Assert.Equal("r2", api.GetRefreshToken());
    }

    [Fact]
    public async Task RefusedRefreshToken_EndsTheSessionOnce()
    {
        using var server = new LoopbackApi()
            .On("GET /api/user/team", (_, _) => (401, null))
            .On("POST /api/auth/refresh", (_, _) => (401, "{\"code\":\"REFRESH_TOKEN_REVOKED\"}"));
        var api = Client(server.BaseUrl);
        api.SetTokens("old", "r1", DateTime.UtcNow.AddMinutes(5));
        var expired = new List<SessionExpiredEventArgs>();
        api.SessionExpired += (_, e) => expired.Add(e);

        var response = await api.GetAsync<object>("/api/user/team");

        Assert.Equal(401, response.StatusCode);
        Assert.True(Assert.Single(expired).WasRefreshRejected);
        Assert.False(api.HasRefreshToken);
        Assert.Equal(2, server.Log.Count);
    }
}
