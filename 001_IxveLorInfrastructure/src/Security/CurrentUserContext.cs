namespace IxveLor.Infrastructure.Security;

/// <summary>
/// The signed-in user of this process: identity, current account, roles and the live tokens.
/// One instance per process (<see cref="Current"/>); <see cref="PermissionsChanged"/> is raised
/// whenever identity, account or roles change.
/// </summary>
/// <remarks>
/// Roles are strings of the form <c>Area:Role</c>: <c>Account:Owner</c>, <c>Admin:…</c>,
/// <c>Studio:…</c>.
/// </remarks>
public sealed class CurrentUserContext
{
    private const string AccountRolePrefix = "Account:";

    public static CurrentUserContext Current { get; } = new();

    private readonly object _lock = new();
    private HashSet<string> _roles = new(StringComparer.OrdinalIgnoreCase);

    public Guid? UserId { get; private set; }
    public string? Email { get; private set; }
    public string? DisplayName { get; private set; }
    public Guid? AccountId { get; private set; }
    public string? AccountName { get; private set; }
    public string? AccountRole { get; private set; }

    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public DateTime? TokenExpiresAt { get; private set; }

    public event EventHandler? PermissionsChanged;

    public bool IsAuthenticated => UserId.HasValue;

    public bool IsAccountOwner => IsAuthenticated && string.Equals(AccountRole, "Owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>Owners and admins of the account assign seats and machines.</summary>
    public bool CanManageSeats => IsAuthenticated
        && (IsAccountOwner || string.Equals(AccountRole, "Admin", StringComparison.OrdinalIgnoreCase));

    /// <summary>Owners and admins of the account buy for it.</summary>
    public bool CanPurchase => CanManageSeats;

    public IReadOnlyCollection<string> Roles
    {
        get { lock (_lock) return _roles.ToArray(); }
    }

    public bool HasRole(string role)
    {
        lock (_lock) return _roles.Contains(role);
    }

    public void SetUser(Guid userId, string? email, string? displayName, IEnumerable<string>? roles, Guid? accountId)
    {
        lock (_lock)
        {
            UserId = userId;
            Email = email;
            DisplayName = displayName;
            _roles = new HashSet<string>(roles ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            AccountRole = _roles.FirstOrDefault(r => r.StartsWith(AccountRolePrefix, StringComparison.OrdinalIgnoreCase))
                ?[AccountRolePrefix.Length..];
            // A new user keeps no account name of the previous one.
            if (AccountId != accountId) AccountName = null;
            AccountId = accountId;
        }
        PermissionsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetDisplayName(string? displayName)
    {
        lock (_lock) DisplayName = displayName;
    }

    /// <summary>Makes <paramref name="accountId"/> the account the session acts for, with the user's role in it.</summary>
    public void SetCurrentAccount(Guid accountId, string? accountName, string? role)
    {
        lock (_lock)
        {
            AccountId = accountId;
            AccountName = accountName;
            AccountRole = role;
            _roles.RemoveWhere(r => r.StartsWith(AccountRolePrefix, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(role)) _roles.Add(AccountRolePrefix + role);
        }
        PermissionsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetTokens(string? accessToken, string? refreshToken, DateTime? expiresAt)
    {
        lock (_lock)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            TokenExpiresAt = expiresAt;
        }
    }

    /// <summary>Signs the process out: identity, account, roles and tokens are dropped.</summary>
    public void Clear()
    {
        bool wasSignedIn;
        lock (_lock)
        {
            wasSignedIn = UserId.HasValue;
            UserId = null;
            Email = null;
            DisplayName = null;
            AccountId = null;
            AccountName = null;
            AccountRole = null;
            _roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AccessToken = null;
            RefreshToken = null;
            TokenExpiresAt = null;
        }
        if (wasSignedIn) PermissionsChanged?.Invoke(this, EventArgs.Empty);
    }
}
