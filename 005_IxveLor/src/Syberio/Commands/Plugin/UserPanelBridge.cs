using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.ErrorReporting;
using IxveLor.AutoCAD.Plugin.Commands.Platform;

namespace Syberio.Commands.Plugin
{
    /// <summary>
    /// The .NET 8 edition's link to the user panel over its gateway pipe (protocol v4, the same requests as
    /// UserPanelPresenceNet48): one connection per request, one JSON request and one JSON reply.
    /// </summary>
    public sealed class UserPanelBridge
    {
        private const int ProtocolVersion = 4;
        internal const int RequestTypeNavigate = 41;
        private const int RequestTypeRegisterPlugin = 80;
        private const int RequestTypeUnregisterPlugin = 81;
        private const int RequestTypeHeartbeat = 82;
        private const int RequestTypePing = 99;
        private const int ConnectTimeoutMs = 5000;
        private const int ExchangeBudgetMs = 8000;
        private const int ProbeTimeoutMs = 1000;

        private string _pluginVersion = "unknown";
        private string _hostApplicationName = "AutoCAD";
        private int _hostProcessId;
        private string? _releaseCode;

        public static UserPanelBridge Instance { get; } = new UserPanelBridge();

        private UserPanelBridge() { }

        public async Task<UserPanelBridgeResult> RegisterPluginAsync(string instanceId, string hostAppName, int pid,
            string pluginVersion, string? releaseCode = null)
        {
            // Kept for the heartbeats and the unregister, which carry the same host facts.
            _hostApplicationName = hostAppName;
            _hostProcessId = pid;
            _pluginVersion = string.IsNullOrEmpty(pluginVersion) ? "unknown" : pluginVersion;
            _releaseCode = releaseCode;
            var reply = await SendAsync(RequestTypeRegisterPlugin, instanceId, ExchangeBudgetMs).ConfigureAwait(false);
            return UserPanelBridgeResult.From(reply);
        }

        public async Task<UserPanelBridgeResult> UnregisterPluginAsync(string id)
        {
            var reply = await SendAsync(RequestTypeUnregisterPlugin, id, ExchangeBudgetMs).ConfigureAwait(false);
            return UserPanelBridgeResult.From(reply);
        }

        public async Task<UserPanelBridgeResult<PluginHeartbeatData>> SendHeartbeatAsync(string id)
        {
            var reply = await SendAsync(RequestTypeHeartbeat, id, ExchangeBudgetMs).ConfigureAwait(false);
            var result = new UserPanelBridgeResult<PluginHeartbeatData>();
            result.Fill(reply);
            if (result.IsSuccess)
            {
                result.Data = new PluginHeartbeatData
                {
                    CacheVersion = reply!.GetMember("cacheVersion").AsInt(0),
                    CanRefreshLicenses = reply.GetMember("canRefreshLicenses").AsBool(false),
                };
            }
            return result;
        }

        /// <summary>True when the panel's gateway answers a ping.</summary>
        public bool IsUserPanelAvailable()
        {
            var reply = Task.Run(() => SendAsync(RequestTypePing, null, ProbeTimeoutMs)).GetAwaiter().GetResult();
            return reply != null && reply.GetMember("success").AsBool(false);
        }

        /// <summary>Asks the running panel to show its window (a navigation request without a target).</summary>
        internal bool RequestShowWindow()
        {
            var reply = Task.Run(() => SendAsync(RequestTypeNavigate, null, ExchangeBudgetMs)).GetAwaiter().GetResult();
            return reply != null && reply.GetMember("success").AsBool(false);
        }

        /// <summary>The reply as parsed JSON, or null when the panel did not answer within the budget.</summary>
        private async Task<JsonHelper.JsonValue?> SendAsync(int requestType, string? instanceId, int budgetMs)
        {
            using var timeout = new CancellationTokenSource(budgetMs);
            try
            {
                using var pipe = new NamedPipeClientStream(".", UserPanelPipe.Name(), PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(Math.Min(ConnectTimeoutMs, budgetMs), timeout.Token).ConfigureAwait(false);
                var request = Encoding.UTF8.GetBytes(BuildRequest(requestType, instanceId));
                await pipe.WriteAsync(request, timeout.Token).ConfigureAwait(false);
                await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);

                // The panel closes the connection after its one reply.
                using var memory = new MemoryStream();
                var buffer = new byte[4096];
                int read;
                while ((read = await pipe.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
                    memory.Write(buffer, 0, read);
                return memory.Length == 0 ? null : JsonHelper.Parse(Encoding.UTF8.GetString(memory.ToArray()));
            }
            catch (Exception)
            {
                // As in the .NET Framework edition, any failed exchange counts as no answer.
                return null;
            }
        }

        private string BuildRequest(int requestType, string? instanceId) => JsonRequestWriter.Build(w =>
        {
            w.Add("requestId", Guid.NewGuid().ToString("N"));
            w.Add("requestType", requestType);
            w.Add("protocolVersion", ProtocolVersion);
            w.Add("pluginVersion", _pluginVersion);
            if (instanceId != null) w.Add("pluginInstanceId", instanceId);
            w.Add("hostApplicationName", _hostApplicationName);
            w.Add("hostProcessId", _hostProcessId);
            // sdkVersion carries the plugin version too, as in the .NET Framework edition.
            w.Add("sdkVersion", _pluginVersion);
            if (_releaseCode != null) w.Add("releaseCode", _releaseCode);
        });
    }

    /// <summary>The panel's answer to one bridge request.</summary>
    public class UserPanelBridgeResult
    {
        public bool IsSuccess { get; private set; }
        public string? ErrorCode { get; private set; }
        public string? ErrorMessage { get; private set; }

        internal static UserPanelBridgeResult From(JsonHelper.JsonValue? reply)
        {
            var result = new UserPanelBridgeResult();
            result.Fill(reply);
            return result;
        }

        internal void Fill(JsonHelper.JsonValue? reply)
        {
            if (reply == null || reply.GetKind() != JsonHelper.JsonKind.Object)
            {
                ErrorMessage = "User Panel did not answer";
                return;
            }
            IsSuccess = reply.GetMember("success").AsBool(false);
            ErrorCode = reply.GetMember("errorCode").AsString();
            ErrorMessage = reply.GetMember("errorMessage").AsString() ?? ErrorCode;
        }
    }

    public sealed class UserPanelBridgeResult<T> : UserPanelBridgeResult where T : class
    {
        public T? Data { get; internal set; }
    }

    /// <summary>What a heartbeat reply tells the plug-in (the names of the SDK's LicenseResponse).</summary>
    public sealed class PluginHeartbeatData
    {
        public long CacheVersion { get; init; }
        public bool CanRefreshLicenses { get; init; }
    }
}
