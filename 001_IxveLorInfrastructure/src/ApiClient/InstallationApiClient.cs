/*
 * Wraps the shared IxveLorApiClient for machine registration, installation records, download
 * requests and update checks. Each method builds its path, with machine and release ids in the
 * route or query string, sends one HTTP verb through the shared client and passes the ApiResponse
 * through ToResult. Failed calls therefore arrive as results with a status and error code, not as
 * exceptions; transport failures show status 0. Methods that change server records write an Info
 * log line before sending. All public methods are virtual.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Installation.Attempts;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for machines, installations, downloads and updates. It is the
    /// <see cref="IInstalledAndUpdatesSource"/> behind the library lists.
    /// </summary>
    public class InstallationApiClient : IInstalledAndUpdatesSource
    {
        /// <summary>
        /// The shared client owns the tokens and the renewal, so every call here carries the
        /// current session without this class storing any state of its own.
        /// </summary>
        private readonly IxveLorApiClient _apiClient;
        private readonly ILogger _logger;

        public InstallationApiClient(IxveLorApiClient apiClient)
        {
            // A null client would only fail on the first call; the guard makes construction fail
            // instead.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LoggerFactory.Default.CreateLogger<InstallationApiClient>();
        }

        /// <summary>POST /api/user/machines/register — registers (or finds) this machine.</summary>
        public virtual async Task<InstallationResult<MachineDto>> RegisterMachineAsync(
            RegisterMachineRequest request, CancellationToken ct = default)
        {
            // The request must not be null, because its MachineName is read for the log before
            // anything is sent.
            _logger.Info($"Register machine {request.MachineName}");
            return ToResult(await _apiClient.PostAsync<MachineDto>("/api/user/machines/register", request, ct));
        }

        /// <summary>GET /api/user/machines — the account's machines.</summary>
        public virtual async Task<InstallationResult<List<MachineDto>>> GetUserMachinesAsync(CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<List<MachineDto>>("/api/user/machines", ct));

        /// <summary>GET /api/user/installations[?machineId=] — products recorded as installed.</summary>
        public virtual async Task<InstallationResult<List<InstalledProductDto>>> GetInstalledProductsAsync(
            Guid? machineId, CancellationToken ct = default)
        {
            // With no machine id the query string is left off entirely, so the list covers every
            // machine of the account; with an id, only that machine's installations come back.
            var path = machineId.HasValue
                ? $"/api/user/installations?machineId={machineId.Value}"
                : "/api/user/installations";
            return ToResult(await _apiClient.GetAsync<List<InstalledProductDto>>(path, ct));
        }

        /// <summary>GET /api/v2/products/updates?machineId= — updates for the installed products.</summary>
        public virtual async Task<InstallationResult<List<ProductUpdateDto>>> GetAvailableUpdatesAsync(
            Guid machineId, CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<List<ProductUpdateDto>>($"/api/v2/products/updates?machineId={machineId}", ct));

        /// <summary>GET /api/user/installations/check-updates?machineId= — update check per installation.</summary>
        public virtual async Task<InstallationResult<List<CheckUpdateResponse>>> CheckAllUpdatesAsync(
            Guid machineId, CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<List<CheckUpdateResponse>>($"/api/user/installations/check-updates?machineId={machineId}", ct));

        /// <summary>GET /api/user/products/{productId}/status?machineId= — install, update and licence state.</summary>
        public virtual async Task<InstallationResult<ProductStatusDto>> GetProductStatusAsync(
            Guid productId, Guid machineId, CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<ProductStatusDto>($"/api/user/products/{productId}/status?machineId={machineId}", ct));

        /// <summary>POST /api/user/downloads — a download of a release for this machine (pre-signed URL).</summary>
        public virtual async Task<InstallationResult<DownloadInfoDto>> GetDownloadUrlAsync(
            Guid releaseId, Guid machineId, CancellationToken ct = default)
        {
            // Logs only the release id; the machine id goes in the body.
            _logger.Info($"Request download of release {releaseId}");
            // The body is a plain dictionary, so its keys releaseId and machineId are spelled out
            // here rather than taken from a request type.
            return ToResult(await _apiClient.PostAsync<DownloadInfoDto>(
                "/api/user/downloads",
                new Dictionary<string, object> { ["releaseId"] = releaseId, ["machineId"] = machineId },
                ct));
        }

        /// <summary>GET /api/user/releases/{releaseId}/install-metadata?machineId= — the release's install
        /// metadata without starting a download.</summary>
        public virtual async Task<InstallationResult<DownloadInfoDto>> GetInstallMetadataAsync(
            Guid releaseId, Guid machineId, CancellationToken ct = default)
            => ToResult(await _apiClient.GetAsync<DownloadInfoDto>($"/api/user/releases/{releaseId}/install-metadata?machineId={machineId}", ct));

        /// <summary>POST /api/user/downloads/{downloadId}/confirm — the download finished.</summary>
        public virtual async Task<InstallationResult> ConfirmDownloadAsync(Guid downloadId, CancellationToken ct = default)
            => ToResult(await _apiClient.PostAsync<object>($"/api/user/downloads/{downloadId}/confirm", null, ct));

        /// <summary>POST /api/user/installations — records an installation.</summary>
        public virtual async Task<InstallationResult> InstallProductAsync(InstallProductRequest request, CancellationToken ct = default)
        {
            // The request must not be null, as its ReleaseId is read for the log first.
            _logger.Info($"Record installation of release {request.ReleaseId}");
            // The reply is read as InstallResultDto, but the method's declared return type is the
            // non-generic InstallationResult.
            return ToResult(await _apiClient.PostAsync<InstallResultDto>("/api/user/installations", request, ct));
        }

        /// <summary>PUT /api/user/installations/{id} — records an update to another release.</summary>
        public virtual async Task<InstallationResult> UpdateInstallationAsync(UpdateInstallationRequest request, CancellationToken ct = default)
        {
            // The request must not be null, as its InstallationId is read for the log first.
            _logger.Info($"Record update of installation {request.InstallationId}");
            // The installation id is used twice: in the route and again inside the serialized
            // request body.
            return ToResult(await _apiClient.PutAsync<InstallResultDto>($"/api/user/installations/{request.InstallationId}", request, ct));
        }

        /// <summary>DELETE /api/user/installations/{id} — records an uninstall.</summary>
        public virtual async Task<InstallationResult> UninstallProductAsync(Guid installationId, CancellationToken ct = default)
        {
            // Logs before sending, so the line appears even if the call then fails.
            _logger.Info($"Record uninstall of installation {installationId}");
            // An empty reply body reads as null data, because the shared client's JSON reader
            // returns the default for a zero-length body.
            return ToResult(await _apiClient.DeleteAsync<object>($"/api/user/installations/{installationId}", ct));
        }

        /// <summary>POST /api/user/installations/attempts — reports how an install attempt ended.</summary>
        public virtual async Task<InstallationResult> ReportInstallAttemptAsync(InstallAttemptReport report, CancellationToken ct = default)
            => ToResult(await _apiClient.PostAsync<object>("/api/user/installations/attempts", report, ct));

        /// <summary>POST /api/user/installations/sync — reconciles the server's records with the disk.</summary>
        public virtual async Task<InstallationResult<SyncInstallationsResponse>> SyncInstallationsAsync(
            SyncInstallationsRequest request, CancellationToken ct = default)
            => ToResult(await _apiClient.PostAsync<SyncInstallationsResponse>("/api/user/installations/sync", request, ct));

        /// <summary>
        /// A 401 whose retry still fails while an unexpired token is held gives SessionExpired
        /// false. When the refresh token is refused, the shared client clears the tokens first, so
        /// the same 401 gives true. A transport failure has status 0 and gives false.
        /// </summary>
        private InstallationResult<T> ToResult<T>(ApiResponse<T> response) => new()
        {
            IsSuccess = response.IsSuccess,
            Data = response.Data,
            ErrorCode = response.ErrorCode,
            ErrorMessage = response.ErrorMessage,
            StatusCode = response.StatusCode,
            // A 401 after which the core no longer holds a session: signing in again is needed.
            SessionExpired = response.StatusCode == 401 && !_apiClient.IsAuthenticated,
        };
    }
}
