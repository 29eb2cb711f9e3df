/*
 * Exposes the account-side licence endpoints of the shared IxveLorApiClient, one virtual method
 * per endpoint. Each method builds the path from its Guid arguments where it has any and adds a
 * small dictionary body where the endpoint takes one. It then awaits the shared client's GetAsync,
 * PostAsync or DeleteAsync and hands the response to ToResult, so callers receive a
 * LicenseApiResult instead of the raw ApiResponse the gateway calls return. The POST and DELETE
 * calls that change assignments, sessions, trials or requests write an Info log line before
 * sending; the GET calls and the seat preview do not log.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for the signed-in account's licences: list and details, sessions, maintenance,
    /// seats, trials, user and machine assignment, and assignment requests.
    /// </summary>
    public partial class LicenseApiClient
    {
        /// <summary>
        /// Shared transport used by every call of this class, gateway calls included; this class
        /// only composes paths and bodies and never sends a request itself.
        /// </summary>
        private readonly IxveLorApiClient _apiClient;
        /// <summary>
        /// Set once per instance in the constructor and used only for the Info lines written before
        /// state-changing calls.
        /// </summary>
        private readonly ILogger _logger;

        public LicenseApiClient(IxveLorApiClient apiClient)
        {
            // Rejects a null client at construction, so a missing dependency throws
            // ArgumentNullException here instead of a NullReferenceException on the first call.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            // The logger comes from the default factory rather than a constructor argument, so
            // only the API client has to be supplied.
            _logger = LoggerFactory.Default.CreateLogger<LicenseApiClient>();
        }

        /// <summary>GET /api/user/licenses — the account's licences.</summary>
        public virtual async Task<LicenseApiResult<List<UserLicenseDto>>> GetUserLicensesAsync(CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<List<UserLicenseDto>>("/api/user/licenses", ct));

        /// <summary>GET /api/user/licenses/{id} — one licence with its seats and payments.</summary>
        public virtual async Task<LicenseApiResult<LicenseDetailsDto>> GetLicenseDetailsAsync(Guid licenseId, CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<LicenseDetailsDto>($"/api/user/licenses/{licenseId}", ct));

        /// <summary>GET /api/user/licenses/{id}/sessions — open sessions of a concurrent licence.</summary>
        public virtual async Task<LicenseApiResult<ActiveSessionsDto>> GetActiveSessionsAsync(Guid licenseId, CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<ActiveSessionsDto>($"/api/user/licenses/{licenseId}/sessions", ct));

        /// <summary>POST /api/user/licenses/sessions/{sessionId}/terminate — ends a session.</summary>
        public virtual async Task<LicenseApiResult<object>> KillSessionAsync(Guid sessionId, string reason, CancellationToken ct = default)
        {
            // Only the session id is logged; the reason string goes into the request body and
            // never into the log line.
            _logger.Info($"Terminate session {sessionId}");
            return ToResult(await _apiClient.PostAsync<object>(
                $"/api/user/licenses/sessions/{sessionId}/terminate",
                new Dictionary<string, object> { ["reason"] = reason },
                ct));
        }

        /// <summary>GET /api/user/licenses/{id}/maintenance — maintenance coverage and renewal price.</summary>
        public virtual async Task<LicenseApiResult<MaintenanceStatusDto>> GetMaintenanceStatusAsync(Guid licenseId, CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<MaintenanceStatusDto>($"/api/user/licenses/{licenseId}/maintenance", ct));

        /// <summary>POST /api/user/licenses/{id}/seats/preview — what adding seats would charge.</summary>
        public virtual async Task<LicenseApiResult<AddSeatsPreviewDto>> PreviewAddSeatsAsync(Guid licenseId, int quantity, CancellationToken ct = default)
            => ToResult(await _apiClient.PostAsync<AddSeatsPreviewDto>(
                $"/api/user/licenses/{licenseId}/seats/preview",
                new Dictionary<string, object> { ["quantity"] = quantity },
                ct));

        /// <summary>POST /api/user/licenses/trial — starts the product's trial on this machine.</summary>
        public virtual async Task<LicenseApiResult<StartTrialResultDto>> StartTrialAsync(Guid productId, string hardwareFingerprint, CancellationToken ct = default)
        {
            // Logs the product id only; the hardware fingerprint is sent in the body but kept out
            // of the log.
            _logger.Info($"Start trial for product {productId}");
            return ToResult(await _apiClient.PostAsync<StartTrialResultDto>(
                "/api/user/licenses/trial",
                new Dictionary<string, object> { ["productId"] = productId, ["hardwareFingerprint"] = hardwareFingerprint },
                ct));
        }

        /// <summary>POST /api/user/licenses/free — the free licence of a product (created when missing).</summary>
        public virtual async Task<LicenseApiResult<UserLicenseDto>> EnsureFreeLicenseAsync(Guid productId, CancellationToken ct = default)
        {
            _logger.Info($"Ensure free licence for product {productId}");
            // The body carries just the product id. Whether a licence is created or an existing
            // one returned is up to the server; either way the caller receives a UserLicenseDto
            // through ToResult.
            return ToResult(await _apiClient.PostAsync<UserLicenseDto>(
                "/api/user/licenses/free",
                new Dictionary<string, object> { ["productId"] = productId },
                ct));
        }

        /// <summary>POST /api/user/licenses/{id}/users/{userId} — gives a member a seat.</summary>
        public virtual async Task<LicenseApiResult<object>> AssignLicenseToUserAsync(Guid licenseId, Guid userId, CancellationToken ct = default)
        {
            _logger.Info($"Assign licence {licenseId} to user {userId}");
            // Both ids travel in the path, so the POST is sent with a null body.
            return ToResult(await _apiClient.PostAsync<object>($"/api/user/licenses/{licenseId}/users/{userId}", null, ct));
        }

        /// <summary>DELETE /api/user/licenses/{id}/users/{userId} — takes a member's seat back.</summary>
        public virtual async Task<LicenseApiResult<object>> UnassignLicenseFromUserAsync(Guid licenseId, Guid userId, CancellationToken ct = default)
        {
            _logger.Info($"Unassign licence {licenseId} from user {userId}");
            // DeleteAsync takes no body argument; the licence and user ids are carried entirely by
            // the path.
            return ToResult(await _apiClient.DeleteAsync<object>($"/api/user/licenses/{licenseId}/users/{userId}", ct));
        }

        /// <summary>POST /api/user/licenses/{id}/users/transfer — moves a seat from one member to another.</summary>
        public virtual async Task<LicenseApiResult<object>> TransferLicenseToUserAsync(Guid licenseId, Guid fromUserId, Guid toUserId, CancellationToken ct = default)
        {
            _logger.Info($"Transfer licence {licenseId} from user {fromUserId} to user {toUserId}");
            // Here the licence id is in the path, while both user ids go in the body under
            // fromUserId and toUserId.
            return ToResult(await _apiClient.PostAsync<object>(
                $"/api/user/licenses/{licenseId}/users/transfer",
                new Dictionary<string, object> { ["fromUserId"] = fromUserId, ["toUserId"] = toUserId },
                ct));
        }

        /// <summary>POST /api/user/licenses/{id}/machines/{machineId} — binds the licence to a machine.</summary>
        public virtual async Task<LicenseApiResult<object>> BindLicenseToMachineAsync(Guid licenseId, Guid machineId, CancellationToken ct = default)
        {
            _logger.Info($"Bind licence {licenseId} to machine {machineId}");
            // Same shape as the user assignment: licence and machine ids in the path and a null
            // body.
            return ToResult(await _apiClient.PostAsync<object>($"/api/user/licenses/{licenseId}/machines/{machineId}", null, ct));
        }

        /// <summary>DELETE /api/user/licenses/{id}/machines/{machineId} — frees the machine's seat.</summary>
        public virtual async Task<LicenseApiResult<object>> UnbindLicenseFromMachineAsync(Guid licenseId, Guid machineId, CancellationToken ct = default)
        {
            _logger.Info($"Unbind licence {licenseId} from machine {machineId}");
            // Mirrors BindLicenseToMachineAsync with DELETE on the same path, so bind and unbind
            // address a seat by the same two ids.
            return ToResult(await _apiClient.DeleteAsync<object>($"/api/user/licenses/{licenseId}/machines/{machineId}", ct));
        }

        /// <summary>GET /api/user/devices — the account's device pool: every computer with the seats bound to it.</summary>
        public virtual async Task<LicenseApiResult<AccountDevicesDto>> GetAccountDevicesAsync(CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<AccountDevicesDto>("/api/user/devices", ct));

        /// <summary>POST /api/user/licenses/{id}/seat/transfer — moves the user's own seat to this machine.</summary>
        public virtual async Task<LicenseApiResult<UserSeatTransferDto>> TransferUserSeatAsync(Guid licenseId, Guid machineId, CancellationToken ct = default)
        {
            _logger.Info($"Transfer user seat of licence {licenseId} to machine {machineId}");
            // Only the target machine id is in the body; the user whose seat moves is not passed
            // and is not part of the path either.
            return ToResult(await _apiClient.PostAsync<UserSeatTransferDto>(
                $"/api/user/licenses/{licenseId}/seat/transfer",
                new Dictionary<string, object> { ["machineId"] = machineId },
                ct));
        }

        /// <summary>POST /api/user/assignment-requests — asks the account owner for a seat or a machine binding.</summary>
        public virtual async Task<LicenseApiResult<LicenseMessageDto>> CreateAssignmentRequestAsync(
            Guid licenseId, string type, Guid? machineId = null, CancellationToken ct = default)
        {
            // The type string is logged and sent exactly as passed; this method does not restrict
            // it to particular values.
            _logger.Info($"Assignment request {type} for licence {licenseId}");
            // licenseId and type are always sent; machineId is added below only when supplied.
            var body = new Dictionary<string, object> { ["licenseId"] = licenseId, ["type"] = type };
            // Omitting the key, rather than writing null, means a request without a machine sends
            // only licenseId and type. For example, a call with machineId null produces a body
            // with no machineId field at all.
            if (machineId.HasValue)
                body["machineId"] = machineId.Value;
            return ToResult(await _apiClient.PostAsync<LicenseMessageDto>("/api/user/assignment-requests", body, ct));
        }

        /// <summary>GET /api/user/assignment-requests/my — the requests this user made.</summary>
        public virtual async Task<LicenseApiResult<List<AssignmentRequestClientDto>>> GetMyAssignmentRequestsAsync(CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<List<AssignmentRequestClientDto>>("/api/user/assignment-requests/my", ct));

        /// <summary>GET /api/user/assignment-requests/pending — requests waiting for this owner's decision.</summary>
        public virtual async Task<LicenseApiResult<List<AssignmentRequestClientDto>>> GetPendingAssignmentRequestsAsync(CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<List<AssignmentRequestClientDto>>("/api/user/assignment-requests/pending", ct));

        /// <summary>POST /api/user/assignment-requests/{id}/approve.</summary>
        public virtual async Task<LicenseApiResult<object>> ApproveAssignmentRequestAsync(Guid requestId, CancellationToken ct = default)
        {
            _logger.Info($"Approve assignment request {requestId}");
            // Approve needs nothing beyond the request id in the path, so the body is null.
            return ToResult(await _apiClient.PostAsync<object>($"/api/user/assignment-requests/{requestId}/approve", null, ct));
        }

        /// <summary>POST /api/user/assignment-requests/{id}/reject — with the owner's reason.</summary>
        public virtual async Task<LicenseApiResult<object>> RejectAssignmentRequestAsync(Guid requestId, string reason, CancellationToken ct = default)
        {
            // As with session termination, the reason is sent in the body but left out of the log.
            _logger.Info($"Reject assignment request {requestId}");
            return ToResult(await _apiClient.PostAsync<object>(
                $"/api/user/assignment-requests/{requestId}/reject",
                new Dictionary<string, object> { ["reason"] = reason },
                ct));
        }

        /// <summary>POST /api/user/assignment-requests/{id}/cancel — withdraws the user's own request.</summary>
        public virtual async Task<LicenseApiResult<object>> CancelAssignmentRequestAsync(Guid requestId, CancellationToken ct = default)
        {
            _logger.Info($"Cancel assignment request {requestId}");
            // Cancel, like approve, sends a null body; the request id in the path identifies what
            // is withdrawn.
            return ToResult(await _apiClient.PostAsync<object>($"/api/user/assignment-requests/{requestId}/cancel", null, ct));
        }

        /// <summary>
        /// Copies the five fields of the ApiResponse one-to-one without inspecting them, so Data is
        /// passed on even when IsSuccess is false. Callers should check IsSuccess first and read
        /// ErrorCode, ErrorMessage and StatusCode on failure. The conversion adds no information;
        /// it only gives the account calls their LicenseApiResult type.
        /// </summary>
        private static LicenseApiResult<T> ToResult<T>(ApiResponse<T> response) => new()
        {
            IsSuccess = response.IsSuccess,
            Data = response.Data,
            ErrorCode = response.ErrorCode,
            ErrorMessage = response.ErrorMessage,
            StatusCode = response.StatusCode,
        };
    }
}
