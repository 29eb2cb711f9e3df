using System;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Infrastructure.Updates;

namespace IxveLor.Infrastructure.ApiClient
{
    /// <summary>
    /// API client for the application's own updates: is there a newer version of a component
    /// (the user panel, a plug-in) on its update channel.
    /// </summary>
    public class AppUpdateApiClient
    {
        private readonly IxveLorApiClient _apiClient;

        public AppUpdateApiClient(IxveLorApiClient apiClient)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        }

        /// <summary>
        /// GET /api/app-updates/check?productKey=&amp;currentVersion=&amp;channel= — the newest version on the channel.
        /// </summary>
        public virtual async Task<ApiResponse<AppUpdateInfo>> CheckUpdateAsync(
            string productKey, string currentVersion, string channel, CancellationToken ct = default)
        {
            return await _apiClient.GetAsync<AppUpdateInfo>(
                $"/api/app-updates/check?productKey={productKey}&currentVersion={currentVersion}&channel={channel}",
                ct);
        }
    }
}
