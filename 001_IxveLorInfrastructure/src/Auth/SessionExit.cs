using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;

namespace IxveLor.Infrastructure.Auth;

/// <summary>
/// Signing out of the panel: the server ends the session, then the stored tokens, the client's
/// tokens and the user context are dropped.
/// </summary>
public static class SessionExit
{
    private static readonly ILogger s_logger = LoggerFactory.Default.CreateLogger(nameof(SessionExit));

    /// <summary>The question asked before signing out.</summary>
    public static string ConfirmationMessage() => LocalizationService.Instance["Auth_ConfirmLogoutMessage"];

    /// <summary>
    /// Signs out. The server is told first; if it cannot be reached the local session is dropped
    /// all the same.
    /// </summary>
    public static async Task LogoutAsync(CancellationToken ct = default)
    {
        var auth = AppBootstrapper.TryGetService<AuthApiClient>();
        if (auth is not null && auth.Api.HasRefreshToken)
        {
            var reply = await auth.LogoutAsync(ct).ConfigureAwait(false);
            if (!reply.IsSuccess)
                s_logger.Warning($"Server sign-out failed ({reply.StatusCode} {reply.ErrorCode}); local session dropped");
        }
        DropLocalSession(auth);
    }

    /// <summary>The server has deleted the account and its sessions: only the local session is dropped.</summary>
    public static Task LogoutAfterAccountDeletedAsync()
    {
        DropLocalSession(AppBootstrapper.TryGetService<AuthApiClient>());
        return Task.CompletedTask;
    }

    private static void DropLocalSession(AuthApiClient? auth)
    {
        AppBootstrapper.TryGetService<ITokenStorage>()?.ClearTokens();
        if (auth is not null) auth.ClearTokens();
        else CurrentUserContext.Current.Clear();
        s_logger.Info("Signed out");
    }
}
