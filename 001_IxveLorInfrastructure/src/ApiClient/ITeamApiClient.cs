/*
 * Contract for team calls that each return an ApiResponse wrapper: reading the team and its
 * invitations, managing members and roles, leaving, and answering incoming invitations. Calls with
 * no payload return ApiResponse of object, so callers can check only the wrapper's status. Every
 * method takes a cancellation token that defaults to none.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public interface ITeamApiClient
{
	Task<ApiResponse<AccountTeamResponse>> GetTeamAsync(CancellationToken ct = default);
	Task<ApiResponse<InvitationResultResponse>> InviteAsync(string email, string role, CancellationToken ct = default);
	Task<ApiResponse<List<InvitationResponse>>> GetInvitationsAsync(CancellationToken ct = default);
	Task<ApiResponse<object>> ChangeRoleAsync(Guid targetUserId, string newRole, CancellationToken ct = default);
	Task<ApiResponse<object>> RemoveMemberAsync(Guid targetUserId, CancellationToken ct = default);
	Task<ApiResponse<object>> CancelInvitationAsync(Guid invitationId, CancellationToken ct = default);
	Task<ApiResponse<object>> LeaveAsync(CancellationToken ct = default);

	// Входящие приглашения по токену
	Task<ApiResponse<List<IncomingInvitationResponse>>> GetIncomingInvitationsAsync(CancellationToken ct = default);
	Task<ApiResponse<AcceptInvitationApiResponse>> AcceptInvitationAsync(string token, CancellationToken ct = default);
	Task<ApiResponse<object>> DeclineInvitationAsync(string token, CancellationToken ct = default);

	// Входящие приглашения по идентификатору
	Task<ApiResponse<AcceptInvitationApiResponse>> AcceptIncomingInvitationAsync(Guid invitationId, CancellationToken ct = default);
	Task<ApiResponse<object>> DeclineIncomingInvitationAsync(Guid invitationId, CancellationToken ct = default);
}
