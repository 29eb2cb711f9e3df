using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using IxveLor.Contracts.Licensing;
using Licensing;
using Microsoft.Win32;

namespace IxveLor.SDK;

/// <summary>
/// The shared state of <see cref="IxveLorLicense"/> and the helpers its other parts call: caches,
/// session entries, refresh scheduling and starting the user panel.
/// </summary>
public static partial class IxveLorLicense
{
    /// <summary>Runtime feature key released from a verified verdict.</summary>
    internal sealed class FeatureKey
    {
        private readonly string feature;
        private readonly string kid;
        private readonly byte[] material;

        internal FeatureKey(string feature, string kid, byte[] material)
        {
            this.feature = feature;
            this.kid = kid;
            this.material = material;
        }

        internal string Key() => feature;

        internal string Secret() => kid;

        internal byte[] Data() => material;
    }

    /// <summary>Feature keys and names cached for one product, with the state they came from.</summary>
    internal sealed class FeatureCacheEntry
    {
        private readonly CacheEntryState state;
        private readonly IReadOnlyList<FeatureKey> bundles;
        private readonly IReadOnlyList<string> featureNames;
        private readonly DateTime? expiresAt;

        internal FeatureCacheEntry(CacheEntryState state, IReadOnlyList<FeatureKey> bundles, IReadOnlyList<string> featureNames, DateTime? expiresAt)
        {
            this.state = state;
            this.bundles = bundles ?? emptyBundles;
            this.featureNames = featureNames ?? emptyFeatureList;
            this.expiresAt = expiresAt;
        }

        internal CacheEntryState Session() => state;

        internal IReadOnlyList<FeatureKey> Bundles() => bundles;

        internal IReadOnlyList<string> FeatureNames() => featureNames;

        internal DateTime? ExpiresAt2() => expiresAt;
    }

    /// <summary>
    /// A seat session of one product. <c>version</c> holds the tick at which the next heartbeat
    /// is due; <c>attempts</c> counts heartbeats that failed in a row. A sticky entry marks a
    /// session that is still being acquired and has no token yet.
    /// </summary>
    private sealed class CacheEntry
    {
        private readonly string? token;
        private readonly DateTime? expires;
        private readonly int intervalSeconds;
        private readonly bool sticky;

        public long version;

        public int attempts;

        internal CacheEntry(string? token, DateTime? expires, int intervalSec, long nextDueTicks, bool sticky = false)
        {
            this.token = token;
            this.expires = expires;
            intervalSeconds = intervalSec;
            version = nextDueTicks;
            this.sticky = sticky;
        }

        internal string? Key() => token;

        internal DateTime? Deadline() => expires;

        internal bool IsSticky() => sticky;

        internal int IntervalSeconds() => intervalSeconds;
    }

    /// <summary>
    /// Stub versions against which hosts are checked: a host built against a stub older than
    /// these gets the older kind of result.
    /// </summary>
    internal static class PanelVersions
    {
        internal static readonly Version PanelVersionFloor = new Version(1, 0);

        internal static readonly Version PanelVersionLegacy = new Version(1, 0);

        internal static readonly Version PanelVersionCurrent = typeof(IxveLorLicense).Assembly.GetName().Version ?? new Version(1, 0);
    }

    /// <summary>
    /// Continuation of an InitializeSync that timed out. Whichever side takes the gate first wins:
    /// the waiting caller returns the temporary result, or (when the verdict came first) the real
    /// one. A verdict that arrives after the caller returned is announced through LicenseRefreshed.
    /// </summary>
    private sealed class RefreshContinuation
    {
        public string? cacheKey;

        public LicenseResult previousResult = LicenseResult.NotCheckedYet();

        public int[] completionGate = new int[1];

        internal void OnRefreshCompleted(Task<LicenseResult> initialization)
        {
            if (Interlocked.CompareExchange(ref completionGate[0], 1, 0) == 0)
            {
                return;
            }

            if (initialization.Status != TaskStatus.RanToCompletion)
            {
                WriteDiagnostic("InitializeSync: background check ended without a verdict: " + initialization.Exception?.GetBaseException().Message);
                return;
            }

            LicenseResult result = initialization.Result;
            if (cacheKey != null && !AreEquivalent(previousResult, result))
            {
                RaiseEventSafely(licenseRefreshedHandler, new LicenseRefreshedEventArgs(cacheKey, result), StringCache.GetLicenseRefreshedEventName());
            }
        }
    }

    /// <summary>The callback handed to the infrastructure's SdkCacheInvalidator.</summary>
    private sealed class CallbackCache
    {
        internal static readonly CallbackCache Instance = new CallbackCache();

        internal void ApplyCacheVersion(long serverCacheVersion)
        {
            CheckAndUpdateCacheVersion(serverCacheVersion);
        }
    }

    private sealed partial class RefreshWorker
    {
        internal CancellationToken cancellation;

        /// <summary>The product whose session is re-acquired.</summary>
        internal string refreshKey = string.Empty;

        /// <summary>The client info sent with the request (the caller's machine name).</summary>
        internal string? productKey;
    }

    private static TaskCompletionSource<LicenseResult> pendingResult = new TaskCompletionSource<LicenseResult>(TaskCreationOptions.RunContinuationsAsynchronously);

    private static readonly ConcurrentDictionary<string, LicenseResult> resultCache = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, TaskCompletionSource<LicenseResult>> pendingByProduct = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, FeatureCacheEntry> bundleCache = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, Version> stubVersionByProduct = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, CacheEntry> retryStates = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, LicenseOptions> optionsCache = new(StringComparer.Ordinal);

    /// <summary>Plug-in instance id per product key.</summary>
    private static readonly ConcurrentDictionary<string, string> pathCache = new(StringComparer.Ordinal);

    /// <summary>Products with a session re-acquire worker running.</summary>
    private static readonly ConcurrentDictionary<string, byte> inFlightKeys = new(StringComparer.Ordinal);

    /// <summary>Products with a verdict refresh scheduled.</summary>
    private static readonly ConcurrentDictionary<string, byte> scheduledRefreshKeys = new(StringComparer.Ordinal);

    private static readonly IReadOnlyList<FeatureKey> emptyBundles = Array.Empty<FeatureKey>();

    private static readonly IReadOnlyList<string> emptyFeatureList = Array.Empty<string>();

    private static readonly object cacheLock = new object();

    private static readonly object cacheLock2 = new object();

    private static readonly object syncRoot = new object();

    private static readonly SemaphoreSlim refreshGate = new SemaphoreSlim(1, 1);

    /// <summary>Waits before the first background retries; afterwards every wait is refreshPeriod.</summary>
    private static readonly TimeSpan[] retryDelays = Enumerable.Repeat(TimeSpan.FromSeconds(RefreshIntervalSeconds), MaxRefreshAttempts).ToArray();

    private static readonly TimeSpan refreshPeriod = TimeSpan.FromSeconds(SessionLifetimeSeconds);

    /// <summary>Timeout of one heartbeat or session request.</summary>
    private static readonly TimeSpan retryTimeout = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan InitializeSyncTimeout = TimeSpan.FromSeconds(15);

    private static int cacheVersion;

    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    /// <summary>Process tag written on every diagnostic line.</summary>
    private static readonly string fingerprint = DescribeProcess();

    private static readonly HardwareFingerprint client = new HardwareFingerprint();

    private static readonly LicenseValidator cache = new LicenseValidator();

    /// <summary>Codes that refuse the licence outright (the result is Blocked).</summary>
    private static readonly HashSet<string> hardDenialCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "LICENSE_EXPIRED", "LICENSE_NOT_ACTIVE", "LICENSE_NOT_FOUND", "LICENSE_NOT_ASSIGNED", "PRODUCT_BLOCKED", "FEATURE_NOT_AVAILABLE",
    };

    /// <summary>Codes that end a seat session rather than leave it to be retried.</summary>
    private static readonly HashSet<string> sessionErrorCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "NO_SEATS", SessionTokenLostCode,
    };

    /// <summary>Codes about the machine's standing with the account; the cached verdict is not served for them.</summary>
    private static readonly HashSet<string> authErrorCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOT_BOUND",
    };

    /// <summary>Codes of a revocation that may erase the offline cache (when signed and newer).</summary>
    private static readonly HashSet<string> cacheEvictingCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "LICENSE_EXPIRED", "LICENSE_NOT_ACTIVE", "LICENSE_NOT_FOUND", "PRODUCT_BLOCKED",
    };

    /// <summary>Raised when a background check delivers a new verdict for a product.</summary>
    public static event EventHandler<LicenseRefreshedEventArgs>? LicenseRefreshed
    {
        add
        {
            EventHandler<LicenseRefreshedEventArgs>? current;
            EventHandler<LicenseRefreshedEventArgs>? updated;
            do
            {
                current = licenseRefreshedHandler;
                updated = (EventHandler<LicenseRefreshedEventArgs>?)Delegate.Combine(current, value);
            }
            while (Interlocked.CompareExchange(ref licenseRefreshedHandler, updated, current) != current);
        }
        remove
        {
            EventHandler<LicenseRefreshedEventArgs>? current;
            EventHandler<LicenseRefreshedEventArgs>? updated;
            do
            {
                current = licenseRefreshedHandler;
                updated = (EventHandler<LicenseRefreshedEventArgs>?)Delegate.Remove(current, value);
            }
            while (Interlocked.CompareExchange(ref licenseRefreshedHandler, updated, current) != current);
        }
    }

    /// <summary>A refusal that a retry will not change: blocked, expired, not found, or a hard denial code.</summary>
    internal static bool IsDefinitiveDenial(LicenseResult? result)
    {
        if (result == null || result.IsValid)
        {
            return false;
        }

        return result.Status == LicenseCheckStatus.Blocked
            || result.Status == LicenseCheckStatus.Expired
            || result.Status == LicenseCheckStatus.NotFound
            || IsHardDenial(result.ErrorCode);
    }

    /// <summary>Two verdicts are equivalent when a host would see the same licence state.</summary>
    private static bool AreEquivalent(LicenseResult? previous, LicenseResult current)
    {
        if (previous == null)
        {
            return false;
        }

        return previous.IsValid == current.IsValid
            && previous.Status == current.Status
            && string.Equals(previous.ErrorCode, current.ErrorCode, StringComparison.Ordinal)
            && previous.PlanTier == current.PlanTier
            && previous.LicenseMode == current.LicenseMode
            && previous.ExpiresAt == current.ExpiresAt
            && previous.Features.SequenceEqual(current.Features, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The verdict of a verified live payload; validity and features come from the signed payload only.</summary>
    private static LicenseResult ToLicenseResult(LicenseRecord payload, LicenseResponse response)
    {
        (string[] features, Dictionary<string, int>? featureLimits) = FeatureParser.Normalize(payload);
        return new LicenseResult
        {
            IsValid = payload.IsValid,
            Status = LicenseCheckStatuses.FromWire(payload.Status),
            LicenseId = payload.LicenseId,
            ExpiresAt = payload.ExpiresAt,
            DaysRemaining = ExpiryCalculator.CalculateDaysRemaining(payload.DaysRemaining, payload.ExpiresAt, DateTime.UtcNow),
            Features = features,
            FeatureLimits = featureLimits,
            Message = Localizer.TranslateCode(payload.ErrorCode, payload.Message ?? response.Message) ?? string.Empty,
            ErrorCode = payload.ErrorCode,
            IsOfflineMode = response.IsOfflineMode,
            IsFromStaleCache = response.IsFromStaleCache,
            PlanTier = EnumWire.FromWireName<PlanTier>(payload.PlanTier, (PlanTier)255),
            BillingModel = EnumWire.FromWireName<BillingModel>(payload.BillingModel, (BillingModel)255),
            LicenseMode = EnumWire.FromWireName<LicenseMode>(payload.LicenseMode, (LicenseMode)255),
        };
    }

    private static string GetCurrentProcessName()
    {
        try
        {
            using Process process = Process.GetCurrentProcess();
            return process.ProcessName;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Waits for the panel's pipe in the background and asks for the product's verdict once it answers.</summary>
    private static void ScheduleRefresh(string productKey)
    {
        if (string.IsNullOrEmpty(productKey) || !scheduledRefreshKeys.TryAdd(productKey, 0))
        {
            return;
        }

        KeyRefresher refresher = new KeyRefresher { ProductKey = productKey };
        _ = Task.Run(refresher.RefreshAsync2);
    }

    /// <summary>Re-checks a denied product on the retry schedule until the verdict is no longer a definitive denial.</summary>
    private static void ScheduleCancellableRefresh(string productKey)
    {
        if (string.IsNullOrEmpty(productKey) || !scheduledRefreshKeys.TryAdd(productKey, 0))
        {
            return;
        }

        CancellationTokenSource source = launchCancellation ??= new CancellationTokenSource();
        LaunchJob job = new LaunchJob { Token = source.Token, ProductKey = productKey };
        _ = Task.Run(job.RunAsync);
    }

    /// <summary>Re-acquires a seat session in the background after a transient failure.</summary>
    private static void QueueRelease(string productKey, string? machineName)
    {
        if (string.IsNullOrEmpty(productKey) || !inFlightKeys.TryAdd(productKey, 0))
        {
            return;
        }

        CancellationTokenSource source = refreshCancellation ??= new CancellationTokenSource();
        RefreshWorker worker = new RefreshWorker { cancellation = source.Token, refreshKey = productKey, productKey = machineName };
        _ = Task.Run(worker.RunAsync);
    }

    /// <summary>Sends the shutdown requests in order and waits for them, before the pipe client is disposed.</summary>
    private static void SendShutdownCommands(PipeRequestClient pipe, List<global::Licensing.LicenseRequest> requests)
    {
        if (requests.Count == 0)
        {
            return;
        }

        RequestBatchSubmitter submitter = new RequestBatchSubmitter { Requests = requests, Client = pipe };
        Task.Run(submitter.SubmitAllAsync).GetAwaiter().GetResult();
    }

    private static LicenseResult GetPanelBusyResult()
    {
        return LicenseResult.Unavailable(
            UserPanelBusyCode,
            Localizer.Translate("Panel.Busy", "Панель IxveLor ещё не отвечает. Проверка лицензии повторится сама."),
            null);
    }

    /// <summary>
    /// Starts the user panel when it is not running, then waits up to InitialDelayMs for its pipe.
    /// Returns true when the pipe answers.
    /// </summary>
    private static bool TryStartPanel()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(NoPanelLaunchVariable)))
        {
            WriteDiagnostic("Panel launch disabled by " + NoPanelLaunchVariable);
            return false;
        }

        try
        {
            if (!IsPanelRunning())
            {
                string? path = PanelPathProvider != null ? PanelPathProvider() : FindPanelPath();
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    WriteDiagnostic("User panel executable not found");
                    return false;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo(path)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty,
                };
                using Process? process = PanelProcessStarter != null ? PanelProcessStarter(startInfo) : Process.Start(startInfo);
                if (process == null)
                {
                    return false;
                }

                WriteDiagnostic("User panel started: " + path);
            }

            Stopwatch waited = Stopwatch.StartNew();
            while (waited.ElapsedMilliseconds < InitialDelayMs)
            {
                if (clockGuard?.IsPipeAvailable() == true)
                {
                    return true;
                }

                Thread.Sleep(PollIntervalMs);
            }

            return false;
        }
        catch (Exception ex)
        {
            WriteDiagnostic("User panel start failed: " + ex.Message);
            return false;
        }
    }

    private static bool IsPanelRunning()
    {
        if (PanelIsRunningProbe != null)
        {
            return PanelIsRunningProbe();
        }

        if (OperatingSystem.IsWindows() && Mutex.TryOpenExisting(UserPanelSingleInstanceName, out Mutex? mutex))
        {
            mutex.Dispose();
            return true;
        }

        Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(UserPanelExeName));
        foreach (Process process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    /// <summary>The panel executable: the registry InstallPath (per user, then per machine), then the usual install folders.</summary>
    private static string? FindPanelPath()
    {
        List<string> candidates = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using RegistryKey? key = root.OpenSubKey(UserPanelRegistryKey);
                string? installPath = (key?.GetValue(InstallPathValueName) as string)?.Trim().Trim('"');
                if (!string.IsNullOrEmpty(installPath))
                {
                    candidates.Add(installPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? installPath : Path.Combine(installPath, UserPanelExeName));
                }
            }
        }

        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IxveLor", "UserPanel", UserPanelExeName));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxveLor", "UserPanel", UserPanelExeName));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Opens a panel page directly through its <c>ixvelor://</c> link; false when that fails.</summary>
    private static bool OpenPanelTarget(string page, string? productKey)
    {
        try
        {
            string link = "ixvelor://" + page.Trim('/') + (string.IsNullOrEmpty(productKey) ? string.Empty : "/" + Uri.EscapeDataString(productKey));
            ProcessStartInfo startInfo = new ProcessStartInfo(link) { UseShellExecute = true };
            using Process? process = PanelProcessStarter != null ? PanelProcessStarter(startInfo) : Process.Start(startInfo);
            WriteDiagnostic("Panel page opened directly: " + page);
            return true;
        }
        catch (Exception ex)
        {
            WriteDiagnostic("Panel page could not be opened directly: " + ex.Message);
            return false;
        }
    }

    /// <summary>Opens a panel page through the pipe; before Initialize, directly.</summary>
    private static Task OpenPageAsync(string page, CancellationToken cancellationToken)
    {
        if (currentOptions == null || clockGuard == null)
        {
            OpenPanelTarget(page, currentOptions?.ProductKey);
            return Task.CompletedTask;
        }

        return OpenPanelAsync(page, cancellationToken);
    }
}
