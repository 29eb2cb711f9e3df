/*
 * Wraps the server's account and session endpoints, which live under two path roots, and turns
 * each ApiResponse into a result type through With, which copies the success flag, error, status
 * and Retry-After. Session tokens are kept in two places, the shared IxveLorApiClient and
 * CurrentUserContext.Current, and SetTokens, ClearTokens and SwitchAccountAsync write both. The
 * internal sign-in calls only return the raw SignInResponse, so storing tokens and calling
 * SignedIn is left to the caller. SignedIn raises AuthStateChanged with true; ClearTokens raises
 * it with false only when a user was recorded. Account calls patch CurrentUser fields after a
 * success, and only when someone is signed in.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Account and session calls: sign-in steps (used by <see cref="AuthService"/>), profile,
/// password, e-mail confirmation, two-factor setup, data export and the account switch.
/// It keeps the signed-in <see cref="CurrentUser"/> and tells <see cref="IAuthStateSource"/>
/// listeners when the user signs in or out.
/// </summary>
public class AuthApiClient : IAuthStateSource
{
    /// <summary>
    /// Change-password, e-mail confirmation, two-factor and session calls go under the auth root;
    /// profile, language, export, deletion and account listing go under the user root.
    /// </summary>
    private const string AuthRoot = "/api/auth";
    private const string UserRoot = "/api/user";

    private readonly IxveLorApiClient _apiClient;
    /// <summary>
    /// Log lines here carry only the operation name and, for a switch, the account id; no password,
    /// code or token is passed to the logger.
    /// </summary>
    private readonly ILogger _logger = LoggerFactory.Default.CreateLogger<AuthApiClient>();

    public AuthApiClient(IxveLorApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
    }

    /// <summary>
    /// Raised synchronously from SignedIn and ClearTokens, so handlers run before those methods
    /// return.
    /// </summary>
    public event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;

    /// <summary>The signed-in user, or null when nobody is signed in.</summary>
    public AuthUserInfo? CurrentUser { get; private set; }

    /// <summary>
    /// Lets code in the same assembly reuse the shared HTTP client that carries this session's
    /// tokens.
    /// </summary>
    internal IxveLorApiClient Api => _apiClient;

    // ------------------------------------------------------------------
    // Session state
    // ------------------------------------------------------------------

    /// <summary>Puts a session's tokens into the client and the user context.</summary>
    public void SetTokens(string accessToken, string refreshToken, int expiresInSeconds)
    {
        // The expiry is computed once, so both stores get the same instant. For example,
        // expiresInSeconds = 3600 gives UTC now plus one hour in each.
        var expiresAt = DateTime.UtcNow.AddSeconds(expiresInSeconds);
        // Both stores must be written. The HTTP client uses its copy to authorize requests, while
        // other code reads the access token from CurrentUserContext (see
        // GetLicenseKeyForOperations).
        _apiClient.SetTokens(accessToken, refreshToken, expiresAt);
        CurrentUserContext.Current.SetTokens(accessToken, refreshToken, expiresAt);
    }

    /// <summary>Drops the session: tokens, user and user context. Listeners hear a sign-out.</summary>
    public void ClearTokens()
    {
        // Captured before CurrentUser is cleared, so a sign-out event fires only when a user was
        // recorded. Calling ClearTokens twice raises the event once.
        var wasSignedIn = CurrentUser is not null;
        _apiClient.ClearTokens();
        CurrentUser = null;
        // Both token stores are emptied even when nobody was signed in, so this is also a way to
        // discard tokens left over from an unconfirmed session.
        CurrentUserContext.Current.Clear();
        if (wasSignedIn) AuthStateChanged?.Invoke(this, new AuthStateChangedEventArgs(false));
    }

    /// <summary>Records the user the server confirmed; listeners hear a sign-in.</summary>
    internal void SignedIn(AuthUserInfo user)
    {
        // There is no check for an existing user, so each call replaces CurrentUser and raises a
        // sign-in event, even a repeated one.
        CurrentUser = user;
        AuthStateChanged?.Invoke(this, new AuthStateChangedEventArgs(true));
    }

    /// <summary>The credential the session's own operations (a package download) are authorized with: the access token.</summary>
    public string GetLicenseKeyForOperations()
        => CurrentUserContext.Current.AccessToken ?? string.Empty;

    /// <summary>The language the server writes to the participant in: the two-letter code of the culture ("ru", "en").</summary>
    public static string ParticipantLanguageOf(CultureInfo culture)
    {
        // A null culture throws here rather than falling back to English.
        ArgumentNullException.ThrowIfNull(culture);
        var code = culture.TwoLetterISOLanguageName;
        // The invariant culture reports "iv", which is not a language the server writes in, so it
        // maps to "en" just like an empty code. Examples: ru-RU gives "ru", and InvariantCulture
        // gives "en".
        return string.IsNullOrEmpty(code) || code == "iv" ? "en" : code;
    }

    // ------------------------------------------------------------------
    // Sign-in steps (AuthService)
    // ------------------------------------------------------------------

    internal Task<ApiResponse<SignInResponse>> LoginAsync(string email, string password, bool rememberMe, Guid? accountId, CancellationToken ct = default)
        => _apiClient.PostAsync<SignInResponse>(AuthRoot + "/login",
            new LoginRequest { Email = email, Password = password, RememberMe = rememberMe, AccountId = accountId }, ct);

    /// <summary>
    /// The request object is posted as given; any field left null is left to the serializer's
    /// settings.
    /// </summary>
    internal Task<ApiResponse<SignInResponse>> RegisterAsync(RegisterRequest request, CancellationToken ct = default)
        => _apiClient.PostAsync<SignInResponse>(AuthRoot + "/register", request, ct);

    /// <summary>
    /// The body is a dictionary whose keys are spelled to match the server's camelCase names,
    /// because no wire class is declared for it.
    /// </summary>
    internal Task<ApiResponse<SignInResponse>> VerifyTwoFactorLoginAsync(string twoFactorToken, string code, bool rememberMe, CancellationToken ct = default)
        => _apiClient.PostAsync<SignInResponse>(AuthRoot + "/2fa/login",
            new Dictionary<string, object> { ["twoFactorToken"] = twoFactorToken, ["code"] = code, ["rememberMe"] = rememberMe }, ct);

    /// <summary>
    /// The setup token from a sign-in answer stands in for a session here; the answer carries the
    /// secret to show, as in Setup2faAsync.
    /// </summary>
    internal Task<ApiResponse<TwoFactorSecretResponse>> BeginAdminTwoFactorSetupAsync(string setupToken, CancellationToken ct = default)
        => _apiClient.PostAsync<TwoFactorSecretResponse>(AuthRoot + "/2fa/setup-required/begin",
            new Dictionary<string, object> { ["setupToken"] = setupToken }, ct);

    /// <summary>
    /// A confirmed setup answers like a sign-in, so it can carry tokens, the user and BackupCodes.
    /// </summary>
    internal Task<ApiResponse<SignInResponse>> ConfirmAdminTwoFactorSetupAsync(string setupToken, string code, bool rememberMe, CancellationToken ct = default)
        => _apiClient.PostAsync<SignInResponse>(AuthRoot + "/2fa/setup-required/confirm",
            new Dictionary<string, object> { ["setupToken"] = setupToken, ["code"] = code, ["rememberMe"] = rememberMe }, ct);

    /// <summary>The user the current access token belongs to; the check of a restored session.</summary>
    internal Task<ApiResponse<AuthUserInfo>> GetMeAsync(CancellationToken ct = default)
        => _apiClient.GetAsync<AuthUserInfo>(AuthRoot + "/me", ct);

    /// <summary>Ends this session on the server; the body names it by its refresh token.</summary>
    internal Task<ApiResponse<object>> LogoutAsync(CancellationToken ct = default)
        => _apiClient.PostAsync<object>(AuthRoot + "/logout", new LiveTerminateBody(_apiClient.GetRefreshToken), ct);

    /// <summary>
    /// A PUT, unlike the other calls here, which post.
    /// </summary>
    internal Task<ApiResponse<object>> SetLanguageAsync(string language, CancellationToken ct = default)
        => _apiClient.PutAsync<object>(UserRoot + "/language", new Dictionary<string, object> { ["language"] = language }, ct);

    // ------------------------------------------------------------------
    // Account calls
    // ------------------------------------------------------------------

    public async Task<ProfileResult> GetProfileAsync(CancellationToken ct = default)
    {
        // On failure r.Data is null, so Profile is null and the error fields tell why.
        var r = await _apiClient.GetAsync<UserProfileInfo>(UserRoot + "/profile", ct).ConfigureAwait(false);
        return With(r, new ProfileResult { Profile = r.Data });
    }

    /// <summary>
    /// Null names are sent as empty strings rather than omitted.
    /// </summary>
    public async Task<ProfileResult> UpdateProfileAsync(string firstName, string lastName, string displayName, CancellationToken ct = default)
    {
        _logger.Info("Profile update");
        var r = await _apiClient.PutAsync<UserProfileInfo>(UserRoot + "/profile", new Dictionary<string, object>
        {
            ["firstName"] = firstName ?? string.Empty,
            ["lastName"] = lastName ?? string.Empty,
            ["displayName"] = displayName ?? string.Empty
        }, ct).ConfigureAwait(false);
        // Only DisplayName is mirrored into CurrentUser, because AuthUserInfo has no first or last
        // name.
        if (r.IsSuccess && CurrentUser is not null && r.Data is not null) CurrentUser.DisplayName = r.Data.DisplayName;
        return With(r, new ProfileResult { Profile = r.Data });
    }

    public async Task<AuthOperationResult> UploadAvatarAsync(string filePath, CancellationToken ct = default)
    {
        // A null path throws rather than becoming a failed result.
        ArgumentNullException.ThrowIfNull(filePath);
        _logger.Info("Avatar upload");
        // The whole image is read into memory before the upload. File-system errors and
        // cancellation propagate as exceptions instead of becoming an AuthOperationResult.
        var bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        // The form field is named "file". The part keeps the file's own name, and its content type
        // comes from the extension.
        var part = new MultipartBytesPart("file", Path.GetFileName(filePath), bytes, ImageContentType(filePath));
        var r = await _apiClient.PostMultipartAsync<object>(UserRoot + "/profile/avatar", new List<MultipartBytesPart> { part }, ct).ConfigureAwait(false);
        return With(r, new AuthOperationResult());
    }

    public async Task<AuthOperationResult> BecomeDeveloperAsync(string studioName, CancellationToken ct = default)
    {
        _logger.Info("Become developer");
        var r = await _apiClient.PostAsync<BecomeDeveloperResponse>(UserRoot + "/become-developer",
            new Dictionary<string, object> { ["studioName"] = studioName }, ct).ConfigureAwait(false);
        // Local state is patched only after a success and only when a user is signed in; otherwise
        // the flags stay as they were until the next /me or sign-in.
        if (r.IsSuccess && CurrentUser is not null)
        {
            CurrentUser.IsDeveloper = true;
            // StudioId is overwritten even with null, but a missing StudioRole keeps the previous
            // role.
            CurrentUser.StudioId = r.Data?.StudioId;
            CurrentUser.StudioRole = r.Data?.StudioRole ?? CurrentUser.StudioRole;
        }
        return With(r, new AuthOperationResult());
    }

    public async Task<AuthOperationResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
    {
        _logger.Info("Password change");
        var r = await _apiClient.PostAsync<object>(AuthRoot + "/change-password", new Dictionary<string, object>
        {
            ["currentPassword"] = currentPassword,
            ["newPassword"] = newPassword
        }, ct).ConfigureAwait(false);
        return With(r, new AuthOperationResult());
    }

    public async Task<AuthOperationResult> ForgotPasswordAsync(string email, CancellationToken ct = default)
    {
        var r = await _apiClient.PostAsync<object>(AuthRoot + "/forgot-password",
            new Dictionary<string, object> { ["email"] = email }, ct).ConfigureAwait(false);
        return With(r, new AuthOperationResult());
    }

    public async Task<AuthOperationResult> ResetPasswordAsync(string email, string code, string newPassword, CancellationToken ct = default)
    {
        var r = await _apiClient.PostAsync<object>(AuthRoot + "/reset-password", new Dictionary<string, object>
        {
            ["email"] = email,
            ["code"] = code,
            ["newPassword"] = newPassword
        }, ct).ConfigureAwait(false);
        return With(r, new AuthOperationResult());
    }

    public async Task<AuthOperationResult> ConfirmEmailAsync(string code, CancellationToken ct = default)
    {
        var r = await _apiClient.PostAsync<object>(AuthRoot + "/confirm-email",
            new Dictionary<string, object> { ["code"] = code }, ct).ConfigureAwait(false);
        // Marks the cached user confirmed without re-reading it from the server.
        if (r.IsSuccess && CurrentUser is not null) CurrentUser.EmailConfirmed = true;
        return With(r, new AuthOperationResult());
    }

    public async Task<AuthOperationResult> ResendConfirmationEmailAsync(CancellationToken ct = default)
    {
        // No body is sent; the server identifies the user from the access token.
        var r = await _apiClient.PostAsync<object>(AuthRoot + "/resend-confirmation", null, ct).ConfigureAwait(false);
        return With(r, new AuthOperationResult());
    }

    public async Task<TwoFactorSetupResult> Setup2faAsync(string password, CancellationToken ct = default)
    {
        var r = await _apiClient.PostAsync<TwoFactorSecretResponse>(AuthRoot + "/2fa/setup",
            new Dictionary<string, object> { ["password"] = password }, ct).ConfigureAwait(false);
        // Success here also requires a non-empty secret (see ToSetupResult).
        return ToSetupResult(r);
    }

    public async Task<TwoFactorVerifyResult> Verify2faAsync(string code, string password, CancellationToken ct = default)
    {
        var r = await _apiClient.PostAsync<BackupCodesResponse>(AuthRoot + "/2fa/verify", new Dictionary<string, object>
        {
            ["code"] = code,
            ["password"] = password
        }, ct).ConfigureAwait(false);
        // On failure r.Data is null, so BackupCodes is null.
        return With(r, new TwoFactorVerifyResult { BackupCodes = r.Data?.BackupCodes });
    }

    public async Task<AuthOperationResult> Disable2faAsync(string password, string code, CancellationToken ct = default)
    {
        _logger.Info("Two-factor disable");
        var r = await _apiClient.PostAsync<object>(AuthRoot + "/2fa/disable", new Dictionary<string, object>
        {
            ["password"] = password,
            ["code"] = code
        }, ct).ConfigureAwait(false);
        return With(r, new AuthOperationResult());
    }

    /// <summary>Ends every session of the user but this one, which the server tells by its refresh token.</summary>
    public async Task<AuthOperationResult> TerminateOtherSessionsAsync(CancellationToken ct = default)
    {
        _logger.Info("Terminate other sessions");
        // The current refresh token goes in the body so the server can tell which session to
        // spare.
        var r = await _apiClient.PostAsync<object>(AuthRoot + "/sessions/terminate-others",
            new LiveTerminateBody(_apiClient.GetRefreshToken), ct).ConfigureAwait(false);
        return With(r, new AuthOperationResult());
    }

    public async Task<DataExportResult> ExportDataAsync(CancellationToken ct = default)
    {
        var r = await _apiClient.GetAsync<DataExportInfo>(UserRoot + "/export", ct).ConfigureAwait(false);
        return With(r, new DataExportResult { ExportInfo = r.Data });
    }

    /// <summary>Deletes the user's own account once the password confirms it; the server ends its sessions.</summary>
    public async Task<AuthOperationResult> DeleteAccountAsync(string password, CancellationToken ct = default)
    {
        _logger.Info("Account deletion");
        // The password travels in the body of a DELETE request.
        var r = await _apiClient.DeleteAsync<object>(UserRoot + "/account",
            new Dictionary<string, object> { ["password"] = password }, ct).ConfigureAwait(false);
        return With(r, new AuthOperationResult());
    }

    public async Task<MyAccountsResult> GetMyAccountsAsync(CancellationToken ct = default)
    {
        // The accounts come as an array, or null on failure.
        var r = await _apiClient.GetAsync<UserAccountInfo[]>(UserRoot + "/accounts", ct).ConfigureAwait(false);
        return With(r, new MyAccountsResult { Accounts = r.Data });
    }

    /// <summary>
    /// Makes <paramref name="accountId"/> the account the session acts for: the server issues an
    /// access token for it, which replaces the current one in the client and the user context.
    /// </summary>
    public async Task<SwitchAccountResult> SwitchAccountAsync(Guid accountId, CancellationToken ct = default)
    {
        // Only the account id is logged.
        _logger.Info($"Switch to account {accountId}");
        var r = await _apiClient.PostAsync<SwitchAccountResponse>($"{UserRoot}/accounts/{accountId}/switch",
            new LiveRefreshBody(_apiClient.GetRefreshToken), ct).ConfigureAwait(false);
        // The tokens change only for a successful answer with a non-empty access token. A success
        // without one still returns IsSuccess = true, while the old token stays in use.
        if (r.IsSuccess && r.Data is { } data && !string.IsNullOrEmpty(data.AccessToken))
        {
            var expiresAt = DateTime.UtcNow.AddSeconds(data.ExpiresIn);
            // Only the access token is replaced; the refresh token keeps serving the session.
            _apiClient.SetAccessToken(data.AccessToken, expiresAt);
            var context = CurrentUserContext.Current;
            // The context's existing refresh token is written back, because its SetTokens takes
            // all three values.
            context.SetTokens(data.AccessToken, context.RefreshToken, expiresAt);
            // Without an account in the answer, the new token is stored but the current account in
            // the context and in CurrentUser is left unchanged.
            if (data.Account is { } account)
            {
                context.SetCurrentAccount(account.AccountId, account.AccountName, account.Role);
                if (CurrentUser is not null)
                {
                    CurrentUser.AccountId = account.AccountId;
                    CurrentUser.AccountRole = account.Role;
                }
            }
        }
        // A failed call reports no account, even if the body carried one.
        return With(r, new SwitchAccountResult { Account = r.IsSuccess ? r.Data?.Account : null });
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static TResult With<T, TResult>(ApiResponse<T> r, TResult result) where TResult : AuthOperationResult
    {
        // Fills the result the caller built (with its payload already set) and returns the same
        // instance, so each call can end in a single expression.
        result.IsSuccess = r.IsSuccess;
        result.ErrorCode = r.ErrorCode;
        result.ErrorMessage = r.ErrorMessage;
        result.StatusCode = r.StatusCode;
        result.RetryAfter = r.RetryAfter;
        return result;
    }

    /// <summary>
    /// A 2xx without a secret counts as a failure, since a QR code cannot be shown without one.
    /// TwoFactorSetupResult does not derive from AuthOperationResult, so With does not apply and no
    /// status or Retry-After is copied.
    /// </summary>
    internal static TwoFactorSetupResult ToSetupResult(ApiResponse<TwoFactorSecretResponse> r) => new()
    {
        IsSuccess = r.IsSuccess && !string.IsNullOrEmpty(r.Data?.Secret),
        ErrorCode = r.ErrorCode,
        ErrorMessage = r.ErrorMessage,
        Secret = r.Data?.Secret,
        OtpAuthUri = r.Data?.OtpAuthUri
    };

    /// <summary>
    /// The extension is lower-cased first, so "photo.PNG" gives image/png. A file with no
    /// extension, or any other extension, is sent as application/octet-stream.
    /// </summary>
    private static string ImageContentType(string filePath) => Path.GetExtension(filePath).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        _ => "application/octet-stream"
    };

    // ------------------------------------------------------------------
    // Wire shapes
    // ------------------------------------------------------------------

    internal sealed class LoginRequest
    {
        /// <summary>
        /// The attributes pin the JSON names, so they do not depend on the serializer's naming
        /// policy.
        /// </summary>
        [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
        [JsonPropertyName("password")] public string Password { get; set; } = string.Empty;
        [JsonPropertyName("rememberMe")] public bool RememberMe { get; set; }
        /// <summary>
        /// Null on a first attempt. It is set when signing in again with an account picked from a
        /// RequiresAccountSelection answer.
        /// </summary>
        [JsonPropertyName("accountId")] public Guid? AccountId { get; set; }
    }

    internal sealed class RegisterRequest
    {
        [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
        [JsonPropertyName("password")] public string Password { get; set; } = string.Empty;
        [JsonPropertyName("firstName")] public string? FirstName { get; set; }
        [JsonPropertyName("lastName")] public string? LastName { get; set; }
        [JsonPropertyName("accountName")] public string? AccountName { get; set; }
        [JsonPropertyName("language")] public string? Language { get; set; }
    }

    /// <summary>Answer of every sign-in step: a session, or what is still missing for one.</summary>
    internal sealed class SignInResponse
    {
        /// <summary>
        /// The tokens can be absent when the answer asks for a second factor or an account choice
        /// instead.
        /// </summary>
        [JsonPropertyName("accessToken")] public string? AccessToken { get; set; }
        [JsonPropertyName("refreshToken")] public string? RefreshToken { get; set; }
        /// <summary>Lifetime of the access token in seconds.</summary>
        [JsonPropertyName("expiresIn")] public int ExpiresIn { get; set; }
        [JsonPropertyName("user")] public AuthUserInfo? User { get; set; }
        /// <summary>
        /// When true, TwoFactorToken is what the next step (VerifyTwoFactorLoginAsync) must send.
        /// </summary>
        [JsonPropertyName("requires2fa")] public bool Requires2fa { get; set; }
        [JsonPropertyName("twoFactorToken")] public string? TwoFactorToken { get; set; }
        /// <summary>
        /// When true, Accounts lists the choices, and LoginAsync is repeated with one AccountId.
        /// </summary>
        [JsonPropertyName("requiresAccountSelection")] public bool RequiresAccountSelection { get; set; }
        [JsonPropertyName("accounts")] public UserAccountInfo[]? Accounts { get; set; }
        [JsonPropertyName("backupCodes")] public string[]? BackupCodes { get; set; }
    }

    internal sealed class TwoFactorSecretResponse
    {
        [JsonPropertyName("secret")] public string? Secret { get; set; }
        [JsonPropertyName("otpAuthUri")] public string? OtpAuthUri { get; set; }
    }

    private sealed class BackupCodesResponse
    {
        [JsonPropertyName("backupCodes")] public string[]? BackupCodes { get; set; }
    }

    /// <summary>Access token for the chosen account; the refresh token stays.</summary>
    private sealed class SwitchAccountResponse
    {
        /// <summary>
        /// Defaults to empty, which SwitchAccountAsync treats as no new token.
        /// </summary>
        [JsonPropertyName("accessToken")] public string AccessToken { get; set; } = string.Empty;
        [JsonPropertyName("expiresIn")] public int ExpiresIn { get; set; }
        [JsonPropertyName("account")] public UserAccountInfo? Account { get; set; }
    }

    private sealed class BecomeDeveloperResponse
    {
        /// <summary>
        /// Null fields here feed the fallback rules in BecomeDeveloperAsync.
        /// </summary>
        [JsonPropertyName("studioId")] public Guid? StudioId { get; set; }
        [JsonPropertyName("studioRole")] public string? StudioRole { get; set; }
    }
}
