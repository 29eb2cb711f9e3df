/*
 * Maps each account-team operation to one HTTP call on the shared IxveLorApiClient. It covers the
 * caller's own team (roster, invitations, role changes, removals, leaving) and invitations sent to
 * the caller, which are answered either by token or by invitation id. Every method returns the
 * underlying client's task unchanged, so status and error handling come from ApiResponse. Request
 * bodies are string-keyed dictionaries whose keys must match the server's field names.
 */
namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Account team management calls, carried on the shared API client.</summary>
public sealed class TeamApiClient : ITeamApiClient
{
    /// <summary>
    /// The only state the class holds, so nothing is carried from one call to the next.
    /// </summary>
    private readonly IxveLorApiClient _api;

    public TeamApiClient(IxveLorApiClient api)
    {
        // A null client fails here at construction rather than on the first request.
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    public Task<ApiResponse<AccountTeamResponse>> GetTeamAsync(CancellationToken ct = default)
        => _api.GetAsync<AccountTeamResponse>("/api/user/team", ct);

    public Task<ApiResponse<InvitationResultResponse>> InviteAsync(
        string email, string role, CancellationToken ct = default)
        => _api.PostAsync<InvitationResultResponse>("/api/user/team/invite",
            new Dictionary<string, object> { ["email"] = email, ["role"] = role }, ct);

    public Task<ApiResponse<List<InvitationResponse>>> GetInvitationsAsync(
        CancellationToken ct = default)
        => _api.GetAsync<List<InvitationResponse>>("/api/user/team/invitations", ct);

    /// <summary>
    /// The target member is named only by the id in the path; the body carries just the role
    /// string, sent as given under "newRole".
    /// </summary>
    public Task<ApiResponse<object>> ChangeRoleAsync(
        Guid targetUserId, string newRole, CancellationToken ct = default)
        => _api.PutAsync<object>($"/api/user/team/members/{targetUserId}/role",
            new Dictionary<string, object> { ["newRole"] = newRole }, ct);

    public Task<ApiResponse<object>> RemoveMemberAsync(Guid targetUserId, CancellationToken ct = default)
        => _api.DeleteAsync<object>($"/api/user/team/members/{targetUserId}", ct);

    public Task<ApiResponse<object>> CancelInvitationAsync(Guid invitationId, CancellationToken ct = default)
        => _api.DeleteAsync<object>($"/api/user/team/invitations/{invitationId}", ct);

    /// <summary>
    /// A POST with no body and no id, so the route alone names the action.
    /// </summary>
    public Task<ApiResponse<object>> LeaveAsync(CancellationToken ct = default)
        => _api.PostAsync<object>("/api/user/team/leave", body: null, ct: ct);

    public Task<ApiResponse<List<IncomingInvitationResponse>>> GetIncomingInvitationsAsync(
        CancellationToken ct = default)
        => _api.GetAsync<List<IncomingInvitationResponse>>("/api/user/invitations/incoming", ct);

    public Task<ApiResponse<AcceptInvitationApiResponse>> AcceptInvitationAsync(
        string token, CancellationToken ct = default)
        => _api.PostAsync<AcceptInvitationApiResponse>(
            "/api/user/invitations/accept",
            new Dictionary<string, object> { ["token"] = token }, ct);

    public Task<ApiResponse<object>> DeclineInvitationAsync(string token, CancellationToken ct = default)
        => _api.PostAsync<object>("/api/user/invitations/decline",
            new Dictionary<string, object> { ["token"] = token }, ct);

    /// <summary>
    /// This returns the same result type as AcceptInvitationAsync, but the invitation is named by
    /// id in the route rather than by a token in the body.
    /// </summary>
    public Task<ApiResponse<AcceptInvitationApiResponse>> AcceptIncomingInvitationAsync(
        Guid invitationId, CancellationToken ct = default)
        => _api.PostAsync<AcceptInvitationApiResponse>(
            $"/api/user/invitations/incoming/{invitationId}/accept",
            body: null, ct: ct);

    public Task<ApiResponse<object>> DeclineIncomingInvitationAsync(
        Guid invitationId, CancellationToken ct = default)
        => _api.PostAsync<object>(
            $"/api/user/invitations/incoming/{invitationId}/decline", body: null, ct: ct);
}
