/*
 * Hooks the plugin into AutoCAD's load and unload cycle. Initialize sets up the shared
 * infrastructure. Outside the headless console host, it also starts license event listening and
 * starts a background task. That task makes sure the User Panel process is running, registers this
 * plugin instance with it, and starts a 30-second heartbeat. Each heartbeat checks that the panel
 * is reachable, restarts it and re-registers when it is not (unless a close hold applies to this
 * AutoCAD process), and passes the returned cache version to the SDK cache invalidator. Terminate
 * sets the shutdown flag that the heartbeat reads, stops the timer, unregisters with a
 * three-second cap and shuts down the infrastructure. All state is static, so it is shared by
 * every instance in the process.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.Auth;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.Logging;
using IxveLor.AutoCAD.Plugin.BundleManagement;
using IxveLor.AutoCAD.Plugin.Commands.Platform;
using IxveLor.Infrastructure.DependencyInjection;
using System.Timers;
using Timer = System.Timers.Timer;
using IxveLor.Infrastructure.Updates;
using IxveLor.Infrastructure.Mvvm;
using IxveLor.Infrastructure.Events;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.AutoCAD.Plugin.Diagnostics;
using IxveLor.Infrastructure.Diagnostics;

namespace Syberio.Commands.Plugin
{
    /// <summary>
    /// 插件应用程序
    /// </summary>
    public class PlatformPluginApp : IExtensionApplication
    {
        private static readonly ILogger _logger = LoggerFactory.Default.CreateLogger("PlatformPlugin");
        /// <summary>
        /// Guards Initialize against a second run. Terminate clears it, so a later Initialize runs
        /// the whole sequence again.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Generated once per process as 32 hex digits with no dashes (format "N"). It is the key
        /// for the register, heartbeat and unregister calls to the User Panel, so it must stay
        /// fixed for the life of the process.
        /// </summary>
        private static readonly string _pluginInstanceId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Null means no heartbeat is running. StartHeartbeat creates it only after a registration
        /// attempt, and StopHeartbeat returns it to null.
        /// </summary>
        private static Timer? _heartbeatTimer;
        /// <summary>
        /// Created in Initialize, then cancelled and disposed in Terminate.
        /// </summary>
        private static CancellationTokenSource? _shutdownCts;
        private const int HeartbeatIntervalMs = 30000; // 30秒
        /// <summary>
        /// Volatile because the heartbeat callback reads it on a thread-pool thread while Terminate
        /// sets it on the AutoCAD thread.
        /// </summary>
        private static volatile bool _isShuttingDown = false;  // 插件是否正在关闭
        /// <summary>
        /// Reset to false when the hold disappears, so a later hold is announced again.
        /// </summary>
        private static bool _panelHoldAnnounced = false;       // the hold message is written once per acad process
        /// <summary>
        /// Assigned only on the desktop path of Initialize. It stays null in the headless host,
        /// which is why UnregisterPluginAsync checks it for null.
        /// </summary>
        private static UserPanelBridge? _bridge;               // 桥接客户端实例

        /// <summary>
        /// True when the plugin is loaded into a headless AutoCAD host (accoreconsole).
        /// </summary>
        private static bool IsHeadlessHost()
        {
            // If the process name cannot be read, the host is treated as the desktop one and full
            // desktop integration runs.
            try
            {
                return Process.GetCurrentProcess().ProcessName
                    .Equals("accoreconsole", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// 初始化平台插件
        /// </summary>
        public void Initialize()
        {
            // Preloading and log-directory declaration run before the initialized check, so they
            // repeat on every call. The preload result is only reported on the first successful
            // pass.
            var preloadResult = IxveLor.AutoCAD.Plugin.Diagnostics.SharedAssemblyPreload.Preload();
            IxveLor.Infrastructure.Logging.LogDirectory.DeclareApplication("acad");

            if (_isInitialized)
            {
                _logger.Debug("PlatformPluginApp already initialized, skipping...");
                return;
            }

            PluginStartupLog.WriteStartupBanner();
            SharedAssemblyPreload.Report(preloadResult);

            // An exception escaping these steps is logged and written to the startup log.
            // _isInitialized stays false in that case, so a later Initialize call runs the whole
            // sequence again.
            try
            {
                _logger.Info("=== IxveLor Platform Plugin Initializing ===");
                _logger.Info($"Plugin Instance ID: {_pluginInstanceId}");
                
                // 重置标记
                _isShuttingDown = false;
                
                // 初始化关闭取消令牌源
                _shutdownCts = new CancellationTokenSource();

                // 1. 初始化 Infrastructure
                InitializeInfrastructure();

                // Headless host (accoreconsole): skip the desktop integration entirely.
                if (IsHeadlessHost())
                {
                    // The headless path marks the plugin initialized without creating the bridge,
                    // listener or heartbeat. Terminate still runs its full sequence, and its
                    // unregister step exits early because _bridge is null.
                    _logger.Info("Headless host (accoreconsole) detected — skipping UserPanel/IPC initialization.");
                    _isInitialized = true;
                    return;
                }

                // Process pending plugin deletions.
                ProcessPendingPluginDeletions();

                // 2. 启动License事件监听
                LicenseEventBus.StartListening();
                _logger.Debug("LicenseEventBus listener started");

                // 3. 初始化与 User Panel 的连接（使用依赖 Autodesk.AutoCAD.ApplicationServices 的桥接实例）
                _bridge = UserPanelBridge.Instance;
                // 异步初始化，不阻塞 Initialize
                _ = Task.Run(() => InitializeUserPanelConnectionAsync());

                // Set before the background panel connection finishes. That task may still be
                // running or may fail later without changing this flag.
                _isInitialized = true;
                _logger.Info("IxveLor Platform Plugin initialized successfully");
                PluginStartupLog.Write("INITIALIZED tfm=net8.0-windows");
            }
            catch (Exception ex)
            {
                // Logs the full exception text, while most other handlers here log only the
                // message.
                _logger.Error($"Failed to initialize IxveLor Platform Plugin: {ex}");
                PluginStartupLog.WriteFailure("Initialize", ex);
            }
        }

        /// <summary>
        /// Runs the pending plugin deletions.
        /// </summary>
        private void ProcessPendingPluginDeletions()
        {
            try
            {
                // The null-conditional call skips processing when no PluginInstaller service is
                // returned.
                AppBootstrapper.TryGetService<IxveLor.Infrastructure.Installation.PluginInstaller>()?.ProcessPendingDeletions();
            }
            catch (Exception ex)
            {
                // Failures are recorded and logged at Debug level only, so startup carries on.
                FailureFunnel.Record(ex, nameof(ProcessPendingPluginDeletions));
                _logger.Debug($"Error processing pending deletions: {ex.Message}");
            }
        }

        /// <summary>
        /// 终止平台插件
        /// </summary>
        public void Terminate()
        {
            _logger.Info("=== IxveLor Platform Plugin Terminating ===");
            
            // Set first, so a heartbeat firing during teardown returns before it can try to
            // restart the User Panel.
            _isShuttingDown = true;   // 插件正在关闭，拒绝重启 User Panel

            // Stop the colour theme.
            AutoCadColorTheme.StopAll();
            
            // The order matters. Pending work is cancelled and the heartbeat stopped before
            // unregistering, so a heartbeat tick cannot re-register the instance after it has been
            // removed.
            try
            {
                // 取消任何待进行的异步操作
                try { _shutdownCts?.Cancel(); } catch { }

                // 1. 停止心跳定时器
                StopHeartbeat();

                // 2. 取消注册插件（带超时，避免 Wait() 无限阻塞 AutoCAD 退出）
                try
                {
                    // Wait with a timeout returns false if the task has not finished within three
                    // seconds. The task is then left running instead of holding up AutoCAD's exit.
                    var unregistered = UnregisterPluginAsync().Wait(TimeSpan.FromSeconds(3));
                    if (!unregistered)
                    {
                        _logger.Warning("Unregister plugin timed out");
                    }
                }
                catch (AggregateException)
                {
                    // 超时或异常时忽略，继续收尾退出流程
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex, nameof(Terminate));
                    _logger.Warning($"Error unregistering plugin: {ex.Message}");
                }

                // 3. 停止License事件监听
                LicenseEventBus.StopListening();
                _logger.Debug("LicenseEventBus listener stopped");

                // 4. 关闭 Infrastructure
                AppBootstrapper.Shutdown();
                
                // 释放关闭取消令牌源
                try 
                { 
                    // Disposed after Cancel and then nulled, so the next Initialize creates a
                    // fresh source.
                    _shutdownCts?.Dispose(); 
                    _shutdownCts = null;
                } 
                catch { }
            }
            catch (Exception ex)
            {
                // Only logs. Execution still reaches the reset below, even if a teardown step
                // threw.
                _logger.Error($"Error during termination: {ex.Message}");
            }

            _isInitialized = false;
            _logger.Info("IxveLor Platform Plugin terminated");
        }

        /// <summary>
        /// 初始化基础设施服务
        /// </summary>
        private void InitializeInfrastructure()
        {
            // Errors are recorded and logged as a warning only. Initialize continues to the
            // headless check and panel setup even if bootstrapping failed. The host is declared
            // before AppBootstrapper initializes, the same order PluginCommand uses.
            try
            {
                _logger.Debug("Initializing infrastructure...");

                // 探针：声明运行宿主
                RunningHostProbe.DeclareToInfrastructure();

                // 调用AppBootstrapper初始化服务（非Host模式）
                AppBootstrapper.InitializeInPluginHost(AppType.AutoCad);

                // 注册插件本地服务到DI容器
                RegisterPluginServices();

                _logger.Debug("Infrastructure initialized");
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(InitializeInfrastructure));
                _logger.Warning($"Infrastructure initialization warning: {ex.Message}");
            }
        }

        /// <summary>
        /// 注册插件本地服务到DI容器
        /// </summary>
        private void RegisterPluginServices()
        {
            // BundleScanner is registered as one shared instance under IBundleScanner. If that
            // throws, the failure is recorded and logged at Debug, and the interface stays
            // unregistered.
            try
            {
                // 注册 BundleScanner（最小依赖，立即可用）
                var bundleScanner = new BundleScanner(
                    LoggerFactory.Default.CreateLogger("BundleScanner"));
                ServiceContainer.Global.RegisterInstance<IBundleScanner>(bundleScanner);
                _logger.Debug("IBundleScanner registered in DI");
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(RegisterPluginServices));
                _logger.Debug($"Failed to register IBundleScanner: {ex.Message}");
            }
        }

        /// <summary>
        /// 初始化与用户面板的连接
        /// </summary>
        private async Task InitializeUserPanelConnectionAsync()
        {
            // Runs on a thread-pool task, and its steps are sequential: the panel is brought up
            // first, then registration, then the heartbeat. The heartbeat starts even if
            // RegisterPluginAsync returned false. A later tick can still register through the
            // PLUGIN_NOT_REGISTERED or restart paths.
            try
            {
                _logger.Debug("Initializing User Panel connection...");

                // 1. 确保 User Panel 启动
                await EnsureUserPanelRunningAsync();

                // 2. 注册插件到 User Panel
                await RegisterPluginAsync();

                // 3. 启动心跳定时器
                StartHeartbeat();

                _logger.Info("User Panel connection initialized");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to initialize User Panel connection: {ex.Message}");
            }
        }

        /// <summary>
        /// 确保 User Panel 程序启动
        /// </summary>
        private async Task EnsureUserPanelRunningAsync()
        {
            // Checks run in this order. If the panel is already reachable, it returns. If a
            // relaunch hold applies, it returns without launching. If no executable is found, it
            // warns and returns. Otherwise it launches the panel hidden with up to ten seconds to
            // become ready.
            try
            {
                _logger.Debug("Checking if User Panel is available...");

                if (UserPanelLauncher.IsUserPanelAvailable())
                {
                    _logger.Info("User Panel already running, connecting to existing instance");
                    return;
                }

                // Do not relaunch the panel while the close hold is in force.
                if (IsPanelRelaunchHeld())
                {
                    return;
                }

                // 查找并启动 User Panel（隐藏窗口）
                var exePath = UserPanelLauncher.FindUserPanelExePath();
                if (string.IsNullOrEmpty(exePath))
                {
                    _logger.Warning("User Panel executable not found. SDK features will be limited.");
                    return;
                }

                _logger.Info($"Starting User Panel in hidden mode: {exePath}");
                
                // 使用隐藏窗口方式启动
                if (UserPanelLauncher.LaunchHidden(waitForReady: true, maxWaitTime: TimeSpan.FromSeconds(10)))
                {
                    _logger.Info("User Panel started and ready");
                }
                else
                {
                    _logger.Warning("User Panel started but may not be ready yet");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to start User Panel: {ex.Message}");
            }

            // This is the method's only await, so the body runs synchronously on the caller's
            // thread.
            await Task.CompletedTask;
        }

        /// <summary>
        /// 注册插件到 User Panel
        /// </summary>
        private async Task<bool> RegisterPluginAsync()
        {
            // Returns true only when the bridge reports success. A failure result or an exception
            // yields false, and each caller decides whether to retry.
            try
            {
                var hostAppName = GetHostApplicationName();
                var processId = Process.GetCurrentProcess().Id;
                var pluginVersion = GetPluginVersion();

                _logger.Debug($"Registering plugin: {_pluginInstanceId} ({hostAppName}, PID={processId})");

                // _bridge is set here because every caller is reached only on the desktop path
                // after Initialize assigned it. The release code is null when RunningHost.Current
                // is null.
                var result = await _bridge!.RegisterPluginAsync(
                    _pluginInstanceId,
                    hostAppName,
                    processId,
                    pluginVersion,
                    releaseCode: IxveLor.Infrastructure.Diagnostics.RunningHost.Current?.ReleaseCode);

                if (result.IsSuccess)
                {
                    _logger.Info("Plugin registered successfully in User Panel");
                    return true;
                }
                else
                {
                    _logger.Warning($"Failed to register plugin: {result.ErrorMessage}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error registering plugin: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 取消注册插件
        /// </summary>
        private async Task UnregisterPluginAsync()
        {
            try
            {
                // Makes no call when the bridge was never created or the panel is unreachable, so
                // Terminate's three-second wait ends quickly.
                if (_bridge == null || !_bridge.IsUserPanelAvailable())
                {
                    _logger.Debug("User Panel not available, skipping unregister");
                    return;
                }

                _logger.Debug($"Unregistering plugin: {_pluginInstanceId}");

                var result = await _bridge.UnregisterPluginAsync(_pluginInstanceId);

                if (result.IsSuccess)
                {
                    _logger.Info("Plugin unregistered successfully from User Panel");
                }
                else
                {
                    _logger.Warning($"Failed to unregister plugin: {result.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error unregistering plugin: {ex.Message}");
            }
        }

        /// <summary>
        /// 启动心跳定时器（包含 User Panel 存活检查）
        /// </summary>
        private void StartHeartbeat()
        {
            // Returns early when a timer already exists, so a repeated call does not stack timers.
            if (_heartbeatTimer != null)
            {
                _logger.Debug("Heartbeat timer already running");
                return;
            }

            // With AutoReset true, Elapsed fires every 30 000 ms on a thread-pool thread until
            // StopHeartbeat runs.
            _heartbeatTimer = new Timer(HeartbeatIntervalMs);
            _heartbeatTimer.Elapsed += OnHeartbeatTimerElapsed;
            _heartbeatTimer.AutoReset = true;
            _heartbeatTimer.Start();

            _logger.Info($"Heartbeat timer started (interval: {HeartbeatIntervalMs}ms)");
        }

        /// <summary>
        /// 停止心跳定时器
        /// </summary>
        private void StopHeartbeat()
        {
            // Unsubscribes, stops and disposes the timer before nulling it, so a later
            // StartHeartbeat builds a new one. It does nothing when no timer exists.
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Stop();
                _heartbeatTimer.Elapsed -= OnHeartbeatTimerElapsed;
                _heartbeatTimer.Dispose();
                _heartbeatTimer = null;

                _logger.Info("Heartbeat timer stopped");
            }
        }

        /// <summary>
        /// 心跳定时器回调（包含 User Panel 存活检查）
        /// </summary>
        private async void OnHeartbeatTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // 如果正在关闭，直接返回
            if (_isShuttingDown) return;
            
            // As an async void handler, nothing awaits it, so every exception must be caught here.
            // _isShuttingDown is checked again before each remote call because Terminate can set
            // it while this callback runs.
            try
            {
                // When the panel is unreachable, this tick tries a restart and sends no heartbeat.
                if (!_bridge!.IsUserPanelAvailable())
                {
                    if (_isShuttingDown) return;
                    
                    _logger.Warning("User Panel not available during heartbeat, attempting restart...");
                    await TryRestartUserPanelAsync();
                    return;
                }

                if (_isShuttingDown) return;

                var result = await _bridge.SendHeartbeatAsync(_pluginInstanceId);

                if (result.IsSuccess)
                {
                    _logger.Debug("Heartbeat sent successfully");

                    // 检查 cache_version 变化
                    if (result.Data != null)
                    {
                        var newVersion = result.Data.CacheVersion;
                        // TryInvalidateCache decides whether the version differs. Only a true
                        // result, meaning the cache was invalidated, is logged.
                        if (SdkCacheInvalidator.TryInvalidateCache(newVersion, result.Data.CanRefreshLicenses))
                        {
                            _logger.Info($"Cache version changed ({newVersion}), SDK cache invalidated");
                        }
                    }
                }
                else
                {
                    // 如果服务端明确返回"插件未注册"（例如 User Panel 自动重启后内存被重建），
                    // 直接重新注册即可恢复正常心跳。
                    if (result.ErrorCode == "PLUGIN_NOT_REGISTERED")
                    {
                        _logger.Info("Re-registering plugin after User Panel restart (PLUGIN_NOT_REGISTERED)");
                        // The result of re-registering is not checked here. The next tick's
                        // heartbeat shows whether it worked.
                        await RegisterPluginAsync();
                    }
                    else
                    {
                        _logger.Warning($"Heartbeat failed: {result.ErrorMessage}");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the heartbeat also leads to a restart attempt, which is still
                // subject to the relaunch hold, unless shutdown has begun.
                if (_isShuttingDown) return;
                
                _logger.Error($"Heartbeat error: {ex.Message}");
                await TryRestartUserPanelAsync();
            }
        }

        /// <summary>
        /// Relaunch-hold gate: once the participant closed the User Panel while a
        /// mandatory update is pending, this AutoCAD process does not relaunch it.
        /// The hold is scoped to the current process.
        /// </summary>
        private static bool IsPanelRelaunchHeld()
        {
            // The hold is looked up by this process's ID. _panelHoldAnnounced limits the Info
            // message to one announcement. For example: tick 1 is held and logs Info; tick 2 is
            // still held and logs Debug; tick 3 is released, logs the release at Info, clears the
            // flag and returns false.
            if (!PanelCloseHold.HoldsAcad(Process.GetCurrentProcess().Id))
            {
                if (_panelHoldAnnounced)
                {
                    _panelHoldAnnounced = false;
                    _logger.Info("Panel close hold released (mark gone — the panel was started manually or after the update)");
                }
                return false;
            }

            if (!_panelHoldAnnounced)
            {
                // Falls back to a placeholder when the version cannot be read from the hold.
                var version = PanelCloseHold.TryReadVersion(out var v) ? v : "(version unknown)";
                _logger.Info($"Panel relaunch held: participant closed the panel pending mandatory update {version} — will not relaunch until AutoCAD restarts (owner decision 03.11)");
                _panelHoldAnnounced = true;
            }
            else
            {
                _logger.Debug("Panel relaunch still held (mandatory update pending, same AutoCAD process)");
            }
            return true;
        }

        /// <summary>
        /// 尝试重启 User Panel
        /// </summary>
        private async Task TryRestartUserPanelAsync()
        {
            // Returns early under a hold. Otherwise it reuses EnsureUserPanelRunningAsync, which
            // itself re-checks the hold and availability. A restart only counts when the bridge is
            // reachable and registration succeeds. Either failure just logs and leaves the retry
            // to the next heartbeat tick.
            try
            {
                if (IsPanelRelaunchHeld())
                {
                    return;
                }

                _logger.Info("Attempting to restart User Panel...");
                await EnsureUserPanelRunningAsync();

                if (_bridge!.IsUserPanelAvailable())
                {
                    // Restart only counts once the plugin re-registered.
                    if (await RegisterPluginAsync())
                    {
                        _logger.Info("User Panel restarted and plugin re-registered");
                    }
                    else
                    {
                        _logger.Warning("User Panel restart did not restore IPC: plugin re-registration failed, will retry on next heartbeat");
                    }
                }
                else
                {
                    _logger.Warning("User Panel restart did not restore IPC: gateway is not accepting connections, will retry on next heartbeat");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to restart User Panel: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取宿主程序名称
        /// </summary>
        private string GetHostApplicationName()
        {
            try
            {
                var version = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version;
                // Major and minor come from AutoCAD's own version; for example, version 24.3 gives
                // "AutoCAD 24.3". If reading the version throws, the bare name "AutoCAD" is
                // returned.
                return $"AutoCAD {version.Major}.{version.Minor}";
            }
            catch
            {
                return "AutoCAD";
            }
        }

        /// <summary>
        /// 获取插件版本
        /// </summary>
        private string GetPluginVersion()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Uses the version of the assembly containing this class. The result is "1.0.0"
                // when that assembly has no version or reading it fails.
                return assembly.GetName().Version?.ToString() ?? "1.0.0";
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(GetPluginVersion));
                return "1.0.0";
            }
        }
    }
}
