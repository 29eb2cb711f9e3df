namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The team an account's members see — the roster, its counts, whether this caller may
/// invite, and the caller's own role.
/// </summary>
public class AccountTeamResponse
{
    public Guid AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;

    public List<AccountMemberResponse> Members { get; set; } = new();
    /// <summary>
    /// MemberCount arrives as its own field and is not derived from Members here, so the two can
    /// disagree.
    /// </summary>
    public int MemberCount { get; set; }
    public int PendingInvitations { get; set; }
    public bool CanInvite { get; set; }

    public string CurrentUserRole { get; set; } = string.Empty;
}

/// <summary>
/// The roles this client offers as an assignment. Only roles that are also assignable are
/// kept, so this can narrow but never widen.
/// </summary>
public static class TeamRoleChoices
{
    /// <param name="windowRoles">The roles reported for team management.</param>
    /// <param name="assignable">Every role that may be assigned.</param>
    public static IReadOnlyList<string> Offered(IEnumerable<string> windowRoles, IReadOnlyList<string> assignable)
    {
        ArgumentNullException.ThrowIfNull(windowRoles);
        ArgumentNullException.ThrowIfNull(assignable);

        // The order of windowRoles is kept and case is ignored only in the membership test. For
        // example, ["Admin", "owner"] against ["admin"] yields ["Admin"]. Duplicates in
        // windowRoles stay duplicated.
        return windowRoles.Where(r => assignable.Contains(r, StringComparer.OrdinalIgnoreCase)).ToList();
    }
}
