namespace IxveLor.Infrastructure.ApiClient;

// Team and invitation shapes of TeamApiClient (GET /api/user/team, /api/user/team/invitations,
// /api/user/invitations/incoming, ...); camelCase on the wire like AccountTeamResponse.

/// <summary>One member of the account's team, with what the caller may do to them.</summary>
public class AccountMemberResponse
{
    public Guid UserId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    /// <summary>Owner, Admin or Member.</summary>
    public string Role { get; set; } = string.Empty;
    public bool IsCurrentUser { get; set; }
    public bool CanRemove { get; set; }
    /// <summary>Last sign-in (UTC); null when the member has never signed in.</summary>
    public DateTime? LastLoginAt { get; set; }
    /// <summary>The roles the caller may give this member; empty when none.</summary>
    public List<string> AssignableRoles { get; set; } = new();
}

/// <summary>An invitation the account sent.</summary>
public class InvitationResponse
{
    public Guid InvitationId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsExpired { get; set; }
    public bool CanCancel { get; set; }
}

/// <summary>Answer to a new invitation.</summary>
public class InvitationResultResponse
{
    public Guid InvitationId { get; set; }
    public string Email { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

/// <summary>An invitation addressed to the caller, to an account or a studio.</summary>
public class IncomingInvitationResponse
{
    public Guid InvitationId { get; set; }
    /// <summary>AccountMember or StudioMember.</summary>
    public string Type { get; set; } = string.Empty;
    /// <summary>Name of the account or studio.</summary>
    public string TargetName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string? InvitedByName { get; set; }
    public DateTime ExpiresAt { get; set; }
}

/// <summary>Answer to an accepted invitation: the account joined.</summary>
public class AcceptInvitationApiResponse
{
    public Guid AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string? Role { get; set; }
}
