using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Contracts.Notifications;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for the bell: the unread count, the newest notifications, and marking them read.
    /// </summary>
    public class UserNotificationsApiClient
    {
        private readonly IxveLorApiClient _apiClient;

        public UserNotificationsApiClient(IxveLorApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        /// <summary>GET /api/user/notifications/unread-count.</summary>
        public virtual async Task<ApiResponse<UserNotificationCountDto>> GetUnreadCountAsync(CancellationToken ct = default)
            => await _apiClient.GetAsync<UserNotificationCountDto>("/api/user/notifications/unread-count", ct);

        /// <summary>GET /api/user/notifications?take= — the newest notifications, newest first.</summary>
        public virtual async Task<ApiResponse<List<UserNotificationDto>>> GetNotificationsAsync(int take = 20, CancellationToken ct = default)
            => await _apiClient.GetAsync<List<UserNotificationDto>>($"/api/user/notifications?take={take}", ct);

        /// <summary>POST /api/user/notifications/{id}/read.</summary>
        public virtual async Task<ApiResponse<object>> MarkReadAsync(Guid notificationId, CancellationToken ct = default)
            => await _apiClient.PostAsync<object>($"/api/user/notifications/{notificationId}/read", null, ct);

        /// <summary>POST /api/user/notifications/read-all.</summary>
        public virtual async Task<ApiResponse<object>> MarkAllReadAsync(CancellationToken ct = default)
            => await _apiClient.PostAsync<object>("/api/user/notifications/read-all", null, ct);
    }

    /// <summary>
    /// One bell notification; the text is rendered on the client from <see cref="Kind"/> and
    /// <see cref="Facts"/>.
    /// </summary>
    public class UserNotificationDto
    {
        public Guid Id { get; set; }
        public UserNotificationKind Kind { get; set; }
        public UserNotificationSeverity Severity { get; set; }
        public UserNotificationTarget Target { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsRead { get; set; }
        public Dictionary<string, string>? Facts { get; set; }
    }

    public class UserNotificationCountDto
    {
        public int Unread { get; set; }
    }
}
