/*
 * Wraps the user's support-ticket endpoints over a shared IxveLorApiClient: each ticket method
 * builds a path and hands a GET or POST to it. A diagnostics bundle is attached in three calls, in
 * this order: IssueBundleUploadUrlAsync for a storage target, UploadBundleAsync to PUT the zip
 * there, then ConfirmBundleUploadAsync to tell the server it arrived. The upload turns a bad URL,
 * a refused PUT, and transport or file errors into ApiResponse error codes. A cancellation the
 * caller asked for is not caught and still propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Network;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for the user's support tickets, and for attaching a diagnostics bundle to one
    /// (a pre-signed upload URL, the PUT to storage, then the confirmation).
    /// </summary>
    public class SupportTicketApiClient
    {
        /// <summary>
        /// Shared client that carries the session; every call except the bundle PUT goes through
        /// it.
        /// </summary>
        private readonly IxveLorApiClient _apiClient;
        private readonly ILogger _logger;

        public SupportTicketApiClient(IxveLorApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _logger = LoggerFactory.Default.CreateLogger<SupportTicketApiClient>();
        }

        /// <summary>GET /api/user/support/tickets — one page of the user's tickets.</summary>
        public virtual async Task<ApiResponse<PagedResult<UserTicketListDto>>> GetMySupportTicketsAsync(
            UserTicketFilterDto filter, CancellationToken ct = default)
        {
            // The filter must not be null. Example: Page 2, PageSize 20, OpenOnly true, Status
            // "Open" and nothing else gives
            // "/api/user/support/tickets?page=2&pageSize=20&openOnly=true&status=Open".
            var query = $"/api/user/support/tickets?page={filter.Page}&pageSize={filter.PageSize}";
            if (filter.OpenOnly)
                query += "&openOnly=true";
            if (!string.IsNullOrEmpty(filter.Status))
                query += $"&status={filter.Status}";
            if (!string.IsNullOrEmpty(filter.Target))
                query += $"&target={filter.Target}";
            if (!string.IsNullOrEmpty(filter.Category))
                query += $"&category={filter.Category}";
            return await _apiClient.GetAsync<PagedResult<UserTicketListDto>>(query, ct);
        }

        /// <summary>GET /api/user/support/tickets/{id} — a ticket with its conversation.</summary>
        public virtual async Task<ApiResponse<UserTicketDetailDto>> GetSupportTicketByIdAsync(Guid ticketId, CancellationToken ct = default)
            => await _apiClient.GetAsync<UserTicketDetailDto>($"/api/user/support/tickets/{ticketId}", ct);

        /// <summary>POST /api/user/support/tickets — opens a ticket.</summary>
        public virtual async Task<ApiResponse<UserTicketDetailDto>> CreateSupportTicketAsync(
            CreateSupportTicketRequestDto request, CancellationToken ct = default)
        {
            // Only the category is logged, never the subject or description.
            _logger.Info($"Create support ticket ({request.Category})");
            return await _apiClient.PostAsync<UserTicketDetailDto>("/api/user/support/tickets", request, ct);
        }

        /// <summary>POST /api/user/support/tickets/{id}/reply.</summary>
        public virtual async Task<ApiResponse<UserTicketMsgDto>> ReplyToSupportTicketAsync(
            Guid ticketId, UserReplyRequestDto request, CancellationToken ct = default)
        {
            _logger.Info($"Reply to support ticket {ticketId}");
            return await _apiClient.PostAsync<UserTicketMsgDto>($"/api/user/support/tickets/{ticketId}/reply", request, ct);
        }

        /// <summary>POST /api/user/support/tickets/{id}/close.</summary>
        public virtual async Task<ApiResponse<object>> CloseSupportTicketAsync(Guid ticketId, CancellationToken ct = default)
        {
            _logger.Info($"Close support ticket {ticketId}");
            // The close action has no body, so null is passed as the payload.
            return await _apiClient.PostAsync<object>($"/api/user/support/tickets/{ticketId}/close", null, ct);
        }

        /// <summary>POST /api/user/support/tickets/{id}/bundle/upload-url — a pre-signed PUT target for the bundle.</summary>
        public virtual async Task<ApiResponse<BundleUploadUrlDto>> IssueBundleUploadUrlAsync(Guid ticketId, CancellationToken ct = default)
            => await _apiClient.PostAsync<BundleUploadUrlDto>($"/api/user/support/tickets/{ticketId}/bundle/upload-url", null, ct);

        /// <summary>
        /// PUTs the bundle file to the pre-signed URL. The URL carries its own authorisation, so the
        /// request goes out without the session's token; status 0 means the upload never got an answer.
        /// </summary>
        public virtual async Task<ApiResponse<object>> UploadBundleAsync(string uploadUrl, string bundlePath, CancellationToken ct = default)
        {
            // Only an absolute https URL is accepted. Anything else returns INVALID_UPLOAD_URL
            // before any request is made, with no StatusCode set.
            if (!Uri.TryCreate(uploadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return new ApiResponse<object> { IsSuccess = false, ErrorCode = "INVALID_UPLOAD_URL" };
            }

            try
            {
                // A separate client from ClientProxy is used instead of _apiClient, and it is
                // disposed when the method returns.
                using var http = ClientProxy.CreateClient();
                // A missing or locked file throws IOException or UnauthorizedAccessException here,
                // which the catch below reports as BUNDLE_UNREADABLE.
                await using var file = File.OpenRead(bundlePath);
                using var content = new StreamContent(file);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                // The request body streams straight from the open file, so the file stays open
                // until the PUT finishes.
                using var response = await http.PutAsync(uri, content, ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                _logger.Info($"Support bundle upload: HTTP {status}");
                // A non-2xx answer keeps its real status, so a 403, for example, comes back as
                // IsSuccess false, StatusCode 403 and UPLOAD_FAILED.
                return new ApiResponse<object>
                {
                    IsSuccess = response.IsSuccessStatusCode,
                    StatusCode = status,
                    ErrorCode = response.IsSuccessStatusCode ? null : "UPLOAD_FAILED",
                };
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                // An OperationCanceledException is caught only when ct was not cancelled, such as
                // an HttpClient timeout. It is then reported like a network error, while a
                // caller's cancellation propagates.
                _logger.Warning($"Support bundle upload failed: {ex.GetType().Name}");
                // HTTP and timeout failures map to the shared network error code, file failures to
                // BUNDLE_UNREADABLE. StatusCode stays unset because no answer arrived.
                return new ApiResponse<object>
                {
                    IsSuccess = false,
                    ErrorCode = ex is HttpRequestException or OperationCanceledException
                        ? TransportFailure.NetworkErrorCode
                        : "BUNDLE_UNREADABLE",
                };
            }
        }

        /// <summary>POST /api/user/support/tickets/{id}/bundle/confirm — the bundle is in storage.</summary>
        public virtual async Task<ApiResponse<object>> ConfirmBundleUploadAsync(Guid ticketId, CancellationToken ct = default)
            => await _apiClient.PostAsync<object>($"/api/user/support/tickets/{ticketId}/bundle/confirm", null, ct);
    }
}
