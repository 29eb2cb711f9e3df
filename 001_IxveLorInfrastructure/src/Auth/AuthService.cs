using System.Globalization;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;

namespace IxveLor.Infrastructure.Auth;

/// <summary>
/// Signs the user in and keeps the session: password sign-in with account choice and second
/// factor, registration, and the automatic sign-in from the tokens a remembered session left in
/// its <see cref="ITokenStorage"/>. A signed-in session lives in the API client (tokens), in
/// <see cref="AuthApiClient.CurrentUser"/> and in <see cref="CurrentUserContext.Current"/>;
/// renewed tokens of a remembered session are written back to the storage.
/// </summary>
public sealed class AuthService
{
    private const string NoStoredSessionCode = "NO_STORED_SESSION";

    private readonly AuthApiClient _authClient;
    private readonly ILogger _logger = LoggerFactory.Default.CreateLogger<AuthService>();
    private ITokenStorage _storage;
    private bool _writesProductionArtifacts = true;

    /// <summary>The current session was asked to be remembered, so its tokens are kept in the storage.</summary>
    private bool _persistSession;

    public AuthService(AuthApiClient authClient, ITokenStorage storage)
    {
        _authClient = authClient ?? throw new ArgumentNullException(nameof(authClient));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _authClient.Api.TokensRefreshed += OnTokensRefreshed;
        _authClient.Api.SessionExpired += OnSessionExpired;
    }

    /// <summary>
    /// The session was restored from storage while the server could not be reached, so it is not
    /// confirmed yet.
    /// </summary>
    public bool IsOfflineSession { get; private set; }

    /// <summary>When the server last confirmed the session (UTC); null when it never did.</summary>
    public DateTime? LastConfirmedAtUtc { get; private set; }

    /// <summary>
    /// Points the service at the storage of the active server's session (the admin panel switches
    /// servers). <paramref name="writesProductionArtifacts"/> tells whether the active server is
    /// the production one.
    /// </summary>
    public void BindSessionStorage(ITokenStorage storage, bool writesProductionArtifacts)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _writesProductionArtifacts = writesProductionArtifacts;
    }

    /// <summary>
    /// Password sign-in. The answer can also ask for an account choice (sign in again with
    /// <paramref name="selectedAccountId"/>) or for a second factor (<see cref="Verify2faLoginAsync"/>).
    /// </summary>
    public async Task<AuthResult> LoginAsync(string email, string password, bool rememberMe, Guid? selectedAccountId = null)
    {
        _logger.Info("Sign-in" + (selectedAccountId.HasValue ? " to a chosen account" : string.Empty));
        var response = await _authClient.LoginAsync(email, password, rememberMe, selectedAccountId).ConfigureAwait(false);
        return ApplySignIn(response, rememberMe);
    }

    public async Task<AuthResult> Verify2faLoginAsync(string twoFactorToken, string code, bool rememberMe)
    {
        var response = await _authClient.VerifyTwoFactorLoginAsync(twoFactorToken, code, rememberMe).ConfigureAwait(false);
        return ApplySignIn(response, rememberMe);
    }

    /// <summary>
    /// Creates the account. With <paramref name="autoLogin"/> the new session is signed in and
    /// remembered; without it the user signs in afterwards.
    /// </summary>
    public async Task<AuthResult> RegisterAsync(
        string email, string password, string firstName, string lastName, string accountName,
        bool autoLogin, string? language)
    {
        _logger.Info("Registration");
        var response = await _authClient.RegisterAsync(new AuthApiClient.RegisterRequest
        {
            Email = email,
            Password = password,
            FirstName = firstName,
            LastName = lastName,
            AccountName = string.IsNullOrWhiteSpace(accountName) ? null : accountName,
            Language = language
        }).ConfigureAwait(false);
        if (!autoLogin && response.IsSuccess)
            return new AuthResult { IsSuccess = true, StatusCode = response.StatusCode, User = response.Data?.User };
        return ApplySignIn(response, persist: true);
    }

    /// <summary>
    /// Signs in with the tokens a remembered session stored: the server is asked who the token
    /// belongs to (an expired access token is renewed on the way). Refused tokens are deleted; if
    /// the server cannot be reached the tokens stay and the session counts as offline.
    /// </summary>
    public async Task<AuthResult> TryAutoLoginAsync()
    {
        var stored = _storage.LoadTokens();
        if (stored is null)
            return new AuthResult { IsSuccess = false, ErrorCode = NoStoredSessionCode };

        _persistSession = true;
        _authClient.Api.SetTokens(stored.AccessToken, stored.RefreshToken, stored.ExpiresAt);
        CurrentUserContext.Current.SetTokens(stored.AccessToken, stored.RefreshToken, stored.ExpiresAt);

        var me = await _authClient.GetMeAsync().ConfigureAwait(false);
        if (me.IsSuccess && me.Data is { } user)
        {
            var context = CurrentUserContext.Current;
            _storage.SaveTokens(context.AccessToken ?? stored.AccessToken, context.RefreshToken ?? stored.RefreshToken,
                context.TokenExpiresAt ?? stored.ExpiresAt);
            SignedIn(user);
            _logger.Info("Stored session restored");
            return new AuthResult { IsSuccess = true, StatusCode = me.StatusCode, User = user };
        }

        if (TransportFailure.IsServerUnreachable(me.StatusCode, me.ErrorCode))
        {
            IsOfflineSession = true;
            LastConfirmedAtUtc = stored.SavedAt == default ? null : stored.SavedAt;
            _logger.Warning($"Stored session not confirmed, server unreachable ({me.StatusCode} {me.ErrorCode})");
        }
        else
        {
            _logger.Info($"Stored session refused ({me.StatusCode} {me.ErrorCode})");
            _storage.ClearTokens();
            _authClient.ClearTokens();
        }
        return Failed(me);
    }

    /// <summary>First step of the second-factor setup an administrator must finish before the first sign-in.</summary>
    public async Task<TwoFactorSetupResult> BeginAdminTwoFactorSetupAsync(string setupToken)
        => AuthApiClient.ToSetupResult(await _authClient.BeginAdminTwoFactorSetupAsync(setupToken).ConfigureAwait(false));

    /// <summary>Confirms the administrator's new second factor with a code; the answer signs in.</summary>
    public async Task<AuthResult> ConfirmAdminTwoFactorSetupAsync(string setupToken, string code, bool rememberMe)
    {
        var response = await _authClient.ConfirmAdminTwoFactorSetupAsync(setupToken, code, rememberMe).ConfigureAwait(false);
        return ApplySignIn(response, rememberMe);
    }

    /// <summary>Tells the server the language to write to the user in. Failures are only logged.</summary>
    public async Task SyncParticipantLanguageAsync(CultureInfo culture)
    {
        if (!CurrentUserContext.Current.IsAuthenticated) return;
        var response = await _authClient.SetLanguageAsync(AuthApiClient.ParticipantLanguageOf(culture)).ConfigureAwait(false);
        if (!response.IsSuccess)
            _logger.Warning($"Language not synced: {response.StatusCode} {response.ErrorCode}");
    }

    // ------------------------------------------------------------------

    private AuthResult ApplySignIn(ApiResponse<AuthApiClient.SignInResponse> response, bool persist)
    {
        if (!response.IsSuccess || response.Data is null)
            return Failed(response);

        var data = response.Data;
        if (data.RequiresAccountSelection)
            return new AuthResult { StatusCode = response.StatusCode, RequiresAccountSelection = true, AvailableAccounts = data.Accounts };
        if (data.Requires2fa)
            return new AuthResult { StatusCode = response.StatusCode, Requires2fa = true, TwoFactorToken = data.TwoFactorToken };
        if (string.IsNullOrEmpty(data.AccessToken) || data.User is null)
            return new AuthResult { StatusCode = response.StatusCode, ErrorCode = "INVALID_RESPONSE" };

        _persistSession = persist;
        _authClient.SetTokens(data.AccessToken, data.RefreshToken ?? string.Empty, data.ExpiresIn);
        var context = CurrentUserContext.Current;
        if (persist)
            _storage.SaveTokens(data.AccessToken, data.RefreshToken ?? string.Empty, context.TokenExpiresAt ?? DateTime.UtcNow);
        else
            // A session not to be remembered leaves no older remembered one behind either.
            _storage.ClearTokens();

        SignedIn(data.User);
        _logger.Info("Signed in");
        return new AuthResult { IsSuccess = true, StatusCode = response.StatusCode, User = data.User, BackupCodes = data.BackupCodes };
    }

    private void SignedIn(AuthUserInfo user)
    {
        IsOfflineSession = false;
        LastConfirmedAtUtc = DateTime.UtcNow;

        var roles = new List<string>();
        if (user.IsAdmin && !string.IsNullOrEmpty(user.AdminRole)) roles.Add("Admin:" + user.AdminRole);
        if (user.IsDeveloper && !string.IsNullOrEmpty(user.StudioRole)) roles.Add("Studio:" + user.StudioRole);
        if (!string.IsNullOrEmpty(user.AccountRole)) roles.Add("Account:" + user.AccountRole);
        CurrentUserContext.Current.SetUser(user.Id, user.Email, user.DisplayName ?? user.Email, roles, user.AccountId);
        _authClient.SignedIn(user);
    }

    private static AuthResult Failed<T>(ApiResponse<T> response) => new()
    {
        IsSuccess = false,
        StatusCode = response.StatusCode,
        ErrorCode = response.ErrorCode,
        ErrorMessage = response.ErrorMessage,
        RetryAfter = response.RetryAfter
    };

    private void OnTokensRefreshed(object? sender, TokensRefreshedEventArgs e)
    {
        CurrentUserContext.Current.SetTokens(e.AccessToken, e.RefreshToken, e.ExpiresAt);
        if (_persistSession)
            _storage.SaveTokens(e.AccessToken, e.RefreshToken, e.ExpiresAt);
    }

    private void OnSessionExpired(object? sender, SessionExpiredEventArgs e)
    {
        // The server refused the session: the stored copy is dead as well.
        _storage.ClearTokens();
        _authClient.ClearTokens();
    }
}
