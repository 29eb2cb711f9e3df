using System.Text.Json;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>The signed-in user as the server describes it at sign-in.</summary>
public class AuthUserInfo
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public Guid? AccountId { get; set; }
    /// <summary>Role in the current account: Owner, Admin or Member.</summary>
    public string? AccountRole { get; set; }
    public bool IsAdmin { get; set; }
    public string? AdminRole { get; set; }
    public bool IsDeveloper { get; set; }
    public Guid? StudioId { get; set; }
    public string? StudioRole { get; set; }
    public bool EmailConfirmed { get; set; }
}

/// <summary>An account the user belongs to (a personal one and the teams that invited them).</summary>
public class UserAccountInfo
{
    public Guid AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string? Role { get; set; }
    public bool IsPersonal { get; set; }
    public bool IsCurrent { get; set; }
    /// <summary>A team (business) account: every account that is not the personal one.</summary>
    public bool IsBusiness => !IsPersonal;
}

/// <summary>The user's profile page data.</summary>
public class UserProfileInfo
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? DisplayName { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool TwoFactorEnabled { get; set; }
}

/// <summary>Outcome of a sign-in step (password, second factor, registration, stored session).</summary>
public class AuthResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>HTTP status of the deciding call; 0 when the server was not reached.</summary>
    public int StatusCode { get; set; }
    public TimeSpan? RetryAfter { get; set; }

    public AuthUserInfo? User { get; set; }

    /// <summary>The password was right; a second factor is due, proven with <see cref="TwoFactorToken"/>.</summary>
    public bool Requires2fa { get; set; }
    public string? TwoFactorToken { get; set; }

    /// <summary>The email belongs to several accounts; sign in again with one of <see cref="AvailableAccounts"/>.</summary>
    public bool RequiresAccountSelection { get; set; }
    public UserAccountInfo[]? AvailableAccounts { get; set; }

    /// <summary>One-time codes issued when a second factor was set up during sign-in.</summary>
    public string[]? BackupCodes { get; set; }
}

/// <summary>First step of a two-factor setup: the shared secret and its otpauth:// URI for the QR code.</summary>
public class TwoFactorSetupResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Secret { get; set; }
    public string? OtpAuthUri { get; set; }
}

public class AuthStateChangedEventArgs : EventArgs
{
    public AuthStateChangedEventArgs(bool isLoggedIn) => IsLoggedIn = isLoggedIn;

    public bool IsLoggedIn { get; }
}

/// <summary>Outcome of an AuthApiClient account call.</summary>
public class AuthOperationResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public int StatusCode { get; set; }
    /// <summary>How long to wait before asking again (rate-limited resend).</summary>
    public TimeSpan? RetryAfter { get; set; }
}

public class ProfileResult : AuthOperationResult
{
    public UserProfileInfo? Profile { get; set; }
}

public class TwoFactorVerifyResult : AuthOperationResult
{
    public string[]? BackupCodes { get; set; }
}

public class MyAccountsResult : AuthOperationResult
{
    public UserAccountInfo[]? Accounts { get; set; }
}

public class SwitchAccountResult : AuthOperationResult
{
    public UserAccountInfo? Account { get; set; }
}

public class DataExportResult : AuthOperationResult
{
    public DataExportInfo? ExportInfo { get; set; }
}

/// <summary>Everything the server holds about the user, as one JSON document.</summary>
public class DataExportInfo
{
    public DateTime ExportedAt { get; set; }
    public JsonElement Data { get; set; }
}
