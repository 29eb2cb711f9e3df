namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Error-code -> l10n-key mapping for role changes. Kept apart from the view model so the
/// mapping can be table-tested on its own.
/// </summary>
public static class TeamRoleErrors
{
    /// <summary>The error codes a role change may answer with.</summary>
    public static readonly string[] ServerCodes =
    {
        "ACCOUNT_NOT_FOUND",
        "NOT_OWNED",
        "MEMBER_NOT_FOUND",
        "CANNOT_CHANGE_SELF",
        "CANNOT_CHANGE_OWNER",
        "ACCESS_DENIED",
        "INVALID_ROLE",
        "NO_CHANGE",
    };

    /// <summary>
    /// Matching is exact and case-sensitive. ACCESS_DENIED and NOT_OWNED share one message, and any
    /// unlisted code, ACCOUNT_NOT_FOUND included, falls through to the generic failure key.
    /// </summary>
    public static string KeyFor(string code) => code switch
    {
        "ACCESS_DENIED" => "Team_RoleErr_AccessDenied",
        "NOT_OWNED" => "Team_RoleErr_AccessDenied",
        "MEMBER_NOT_FOUND" => "Team_RoleErr_MemberNotFound",
        "CANNOT_CHANGE_OWNER" => "Team_RoleErr_CannotChangeOwner",
        "CANNOT_CHANGE_SELF" => "Team_RoleErr_CannotChangeSelf",
        "INVALID_ROLE" => "Team_RoleErr_InvalidRole",
        "NO_CHANGE" => "Team_RoleErr_NoChange",
        _ => "Team_RoleChangeFailed",
    };

    /// <summary>
    /// True when the refusal suggests the list we showed no longer matches reality and the
    /// roster must be refreshed.
    /// </summary>
    public static bool MeansTheListIsStale(string code) => code is
        "MEMBER_NOT_FOUND" or "ACCESS_DENIED" or "NOT_OWNED" or "CANNOT_CHANGE_OWNER" or "INVALID_ROLE" or "NO_CHANGE";
}
