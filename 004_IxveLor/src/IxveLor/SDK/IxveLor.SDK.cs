/*
 * Keeps the license state for a process and answers every public license query from the latest
 * stored verdict. The Initialize and InitializeSync entry points capture the calling assembly,
 * start verification and either return the task or wait for it with a timeout. StoreVerdict
 * publishes each product's verdict into the result cache and releases waiters on that product's
 * pending completion source. The public properties, Protect and HasFeature read latestResult and
 * fall back to not-valid defaults when there is no verdict. Denial handling sorts error codes into
 * sets, decides whether a signed refusal may erase the offline cache, and records a per-product
 * feature cache state. Diagnostics go to a daily log file that is rotated by size and pruned by
 * count, and lines that fail to write are counted.
 */
using System;
using Licensing;
using App.Json;
using IxveLor.SDK.Internal;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace IxveLor.SDK
{
    public static partial class IxveLorLicense
    {
        private const string LocalRateLimitedCode = "LOCAL_RATE_LIMITED";

        private const string LicenseModeUnknownCode = "LICENSE_MODE_UNKNOWN";

        private static LicenseOptions? currentOptions;

        private static PipeRequestClient? clockGuard;

        /// <summary>
        /// Offline store of signed licenses. ApplyAuthoritativeDenial calls Refresh on it to erase
        /// a product's entry. When it is null that step does nothing, and IsDenialNewer treats the
        /// denial as newer.
        /// </summary>
        private static ILicenseCacheStore? offlineCache;

        /// <summary>
        /// Verifies signed refusal envelopes in EvaluateSignedDenial. When it is null, the status
        /// is taken as SyncState.Running, the same outcome as having no key.
        /// </summary>
        private static LicenseClient? envelopeVerifier;

        /// <summary>
        /// Validator over the panel's cached verdicts. When it is null, ReadPanelCache and
        /// CheckPanelClock return null and ForgetPanelCache does nothing.
        /// </summary>
        private static OfflineLicenseValidator? panelCache;

        /// <summary>
        /// The verdict that every public property reads. It is volatile so other threads see the
        /// reference once it is published. Null means no verdict yet, and each property then
        /// returns its not-valid default.
        /// </summary>
        private static volatile LicenseResult? latestResult;

        private static volatile bool initialized;

        private static string? lastProductKey;

        /// <summary>
        /// Set only once the client reports the fingerprint as stable. An unstable fingerprint is
        /// returned but not kept, so the next call probes again.
        /// </summary>
        private static string? cachedMachineId;

        private const string StubAssemblyName = "IxveLor.SDK.Stub";

        /// <summary>
        /// Once today's log reaches this size, RotateDiagnosticLog renames it before the append,
        /// and File.AppendAllText then starts a fresh file.
        /// </summary>
        private const long MaxDiagLogBytes = 1048576L;

        private const int MaxDiagLogFiles = 5;

        private const int MinContractsRevision = 2;

        /// <summary>
        /// Becomes true once the contracts assembly has been found or the scan has thrown. If the
        /// assembly isn't loaded yet it stays false, so a later call scans again.
        /// </summary>
        private static bool contractsChecked;

        private static bool contractsOutdated;

        /// <summary>
        /// Diagnostic lines that failed to append. WriteDiagnostic swaps it to zero, reports the
        /// count ahead of the next line that succeeds, and adds it back on failure.
        /// </summary>
        private static int droppedLogLines;

        internal const string MachineNotIdentifiedCode = "MACHINE_NOT_IDENTIFIED";

        private static Timer? refreshTimer;

        private const int MaxRefreshAttempts = 3;

        private const int RefreshIntervalSeconds = 60;

        private const int SessionLifetimeSeconds = 3600;

        private static TimeSpan sessionLifetime;

        internal const string SessionTokenLostCode = "SESSION_TOKEN_LOST";

        private static int sessionAcquireCount;

        private static string? lastSessionToken;

        private static EventHandler<SessionExpiredEventArgs>? sessionExpiredHandler;

        private static EventHandler<SessionAcquiredEventArgs>? sessionAcquiredHandler;

        private static CancellationTokenSource? refreshCancellation;

        private const int InitialDelayMs = 5000;

        private const int PollIntervalMs = 250;

        private const int LaunchTimeoutMs = 120000;

        private static CancellationTokenSource? launchCancellation;

        private const string NoPanelLaunchVariable = "IXVELOR_SDK_NO_PANEL_LAUNCH";

        private const int GraceHours = 24;

        private static EventHandler<LicenseRefreshedEventArgs>? licenseRefreshedHandler;

        internal const string UserPanelSingleInstanceName = "IxveLor.UserPanel.SingleInstance";

        internal const string UserPanelBusyCode = "USER_PANEL_BUSY";

        internal static Func<bool>? PanelIsRunningProbe;

        internal static Func<ProcessStartInfo, Process>? PanelProcessStarter;

        internal static Func<string>? PanelPathProvider;

        private const string UserPanelExeName = "IxveLor.UserPanel.exe";

        private const string UserPanelRegistryKey = "Software\\IxveLor\\UserPanel";

        private const string InstallPathValueName = "InstallPath";

        public static bool IsInitialized => initialized;

        /// <summary>
        /// Returns at once when initialized and a verdict exists. Otherwise it blocks on
        /// pendingResult for up to timeout and returns NotCheckedYet when time runs out, rather
        /// than throwing. If that task is faulted, Wait throws AggregateException.
        /// </summary>
        public static LicenseResult WaitUntilReady(TimeSpan timeout)
        {
            if (initialized && latestResult != null)
            {
                return latestResult;
            }
            if (!pendingResult.Task.Wait(timeout))
            {
                return LicenseResult.NotCheckedYet();
            }
            return pendingResult.Task.Result;
        }

        public static bool IsValid => latestResult?.IsValid ?? false;

        /// <summary>
        /// With no verdict, these three enum properties return the raw value 255 cast to their enum
        /// type, not a value read from any result.
        /// </summary>
        public static IxveLor.Contracts.Licensing.PlanTier PlanTier => latestResult?.PlanTier ?? ((IxveLor.Contracts.Licensing.PlanTier)255);

        public static IxveLor.Contracts.Licensing.BillingModel BillingModel => latestResult?.BillingModel ?? ((IxveLor.Contracts.Licensing.BillingModel)255);

        public static IxveLor.Contracts.Licensing.LicenseMode LicenseMode => latestResult?.LicenseMode ?? ((IxveLor.Contracts.Licensing.LicenseMode)255);

        public static IReadOnlyDictionary<string, int>? FeatureLimits => latestResult?.FeatureLimits;

        /// <summary>
        /// Each read calls GetCurrentSession again. HasActiveSession is true only when the session
        /// key is non-null and non-empty.
        /// </summary>
        public static string? SessionToken => GetCurrentSession()?.Key();

        public static DateTime? SessionExpiresAt => GetCurrentSession()?.Deadline();

        public static bool HasActiveSession => !string.IsNullOrEmpty(GetCurrentSession()?.Key());

        public static DateTime? ExpiresAt => latestResult?.ExpiresAt;

        public static int? DaysRemaining => latestResult?.DaysRemaining;

        public static bool IsInGracePeriod => latestResult?.IsInGracePeriod ?? false;

        public static bool IsOfflineMode => latestResult?.IsOfflineMode ?? false;

        /// <summary>
        /// Never null, so callers can enumerate it without checking.
        /// </summary>
        public static IReadOnlyList<string> Features => latestResult?.Features ?? Array.Empty<string>();

        public static LicenseResult? LastResult => latestResult;

        /// <summary>
        /// Updates the result cache and session info together under cacheLock2, then completes the
        /// product's pending source so waiters get this result. TrySetResult fails when an earlier
        /// verdict already completed that source. A new source, already completed with this result,
        /// then replaces it, so later GetPendingVerdict callers see the new verdict. Definitive
        /// denials also schedule a cancellable refresh.
        /// </summary>
        private static void StoreVerdict(string productKey, LicenseResult result)
        {
            lock (cacheLock2)
            {
                resultCache[productKey] = result;
                ApplySessionInfo(productKey, result);
            }

            // RunContinuationsAsynchronously stops awaiting continuations from running inline on
            // the thread that stores the verdict, which here is still inside StoreVerdict.
            TaskCompletionSource<LicenseResult> orAdd = pendingByProduct.GetOrAdd(productKey, key => new TaskCompletionSource<LicenseResult>(TaskCreationOptions.RunContinuationsAsynchronously));
            if (!orAdd.TrySetResult(result))
            {
                TaskCompletionSource<LicenseResult> taskCompletionSource = new TaskCompletionSource<LicenseResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                taskCompletionSource.TrySetResult(result);
                pendingByProduct[productKey] = taskCompletionSource;
            }

            if (IsDefinitiveDenial(result))
            {
                ScheduleCancellableRefresh(productKey);
            }
        }

        /// <summary>
        /// Returns the same per-product source that StoreVerdict completes, or creates an
        /// uncompleted one if no verdict has arrived yet. A caller that holds an old, completed
        /// source does not see later replacements.
        /// </summary>
        internal static TaskCompletionSource<LicenseResult> GetPendingVerdict(string productKey)
        {
            return pendingByProduct.GetOrAdd(productKey, key => new TaskCompletionSource<LicenseResult>(TaskCreationOptions.RunContinuationsAsynchronously));
        }

        /// <summary>
        /// The four feature-cache writers map outcomes to states. Extracted signed keys go in as
        /// Pending with an optional expiry, panel cache material as Broken with a fixed expiry,
        /// denial as Expired with empty lists, and the no-keys case as Loaded with empty lists.
        /// Each call overwrites the product's entry.
        /// </summary>
        private static void CacheFeatures(string productKey, IReadOnlyList<FeatureKey> extractedFeatureKeys, IReadOnlyList<string> features, DateTime? expiresAt)
        {
            bundleCache[productKey] = new FeatureCacheEntry(CacheEntryState.Pending, extractedFeatureKeys, features, expiresAt);
        }

        private static void CacheEmptyFeatures(string productKey)
        {
            bundleCache[productKey] = new FeatureCacheEntry(CacheEntryState.Loaded, emptyBundles, emptyFeatureList, null);
        }

        private static void CacheFeaturesUntil(string productKey, IReadOnlyList<FeatureKey> extractedFeatureKeys, IReadOnlyList<string> features, DateTime expiresAt)
        {
            bundleCache[productKey] = new FeatureCacheEntry(CacheEntryState.Broken, extractedFeatureKeys, features, expiresAt);
        }

        private static void CacheDeniedFeatures(string productKey)
        {
            bundleCache[productKey] = new FeatureCacheEntry(CacheEntryState.Expired, emptyBundles, emptyFeatureList, null);
        }

        /// <summary>
        /// Null when the product has never had a feature entry written.
        /// </summary>
        internal static FeatureCacheEntry? GetCachedFeatures(string productKey)
        {
            if (!bundleCache.TryGetValue(productKey, out var value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Returns null when there is no panel cache, the key is empty, or the panel has no
        /// verdict. When the panel also has a cache entry, its feature keys and revoked keys are
        /// cached as Broken, with CachedAt as the expiry. That step is logged with the key masked.
        /// </summary>
        private static LicenseResult? ReadPanelCache(string productKey)
        {
            if (panelCache == null || string.IsNullOrEmpty(productKey))
            {
                return null;
            }

            LicenseResult licenseResult = panelCache.CheckLicense(productKey);
            if (licenseResult == null)
            {
                return null;
            }

            global::Licensing.CacheEntry cacheEntry = panelCache.GetCacheEntry(productKey);
            if (cacheEntry != null)
            {
                CacheFeaturesUntil(productKey, cacheEntry.FeatureKeys, cacheEntry.RevokedKeys, cacheEntry.CachedAt);
                WriteDiagnostic($"Cached verdict for {MaskProductKey(productKey)} re-arms signed material until {cacheEntry.CachedAt:O}");
            }

            return licenseResult;
        }

        /// <summary>
        /// There are three outcomes. A hard denial other than FEATURE_NOT_AVAILABLE sets the denied
        /// state. A code that is not a hard denial, including null or empty, caches an empty loaded
        /// entry. FEATURE_NOT_AVAILABLE matches neither branch, so the existing entry stays as it
        /// was.
        /// </summary>
        private static void ApplyErrorCode(string productKey, string? errorCode)
        {
            if (IsHardDenial(errorCode) && !string.Equals(errorCode, "FEATURE_NOT_AVAILABLE", StringComparison.OrdinalIgnoreCase))
            {
                CacheDeniedFeatures(productKey);
            }
            else if (!IsHardDenial(errorCode))
            {
                CacheEmptyFeatures(productKey);
            }
        }

        /// <summary>
        /// The denied state is written only when signedBlocked is exactly false and the code is a
        /// hard denial other than FEATURE_NOT_AVAILABLE. A null signedBlocked skips that branch.
        /// Otherwise extracted keys, if present, are cached with the features and expiry, and with
        /// no keys an empty loaded entry is written.
        /// </summary>
        private static void ApplySignedVerdict(string productKey, bool? signedBlocked, string? signedErrorCode, IReadOnlyList<FeatureKey>? extractedFeatureKeys, IReadOnlyList<string>? features, DateTime? expiresAt)
        {
            if (signedBlocked == false && IsHardDenial(signedErrorCode) && !string.Equals(signedErrorCode, "FEATURE_NOT_AVAILABLE", StringComparison.OrdinalIgnoreCase))
            {
                CacheDeniedFeatures(productKey);
            }
            else if (extractedFeatureKeys != null)
            {
                CacheFeatures(productKey, extractedFeatureKeys, features, expiresAt);
            }
            else
            {
                CacheEmptyFeatures(productKey);
            }
        }

        /// <summary>
        /// Looks through the calling assembly's references for the stub by exact, case-sensitive
        /// name and stores that version for the product. With no such reference nothing is stored,
        /// which IsStubVersionAllowed treats as allowing every candidate.
        /// </summary>
        private static void RecordStubVersion(string? productKey, Assembly callingAssembly)
        {
            if (string.IsNullOrEmpty(productKey) || callingAssembly == null)
            {
                return;
            }

            Version? version = null;
            AssemblyName[] referencedAssemblies = callingAssembly.GetReferencedAssemblies();
            foreach (AssemblyName assemblyName in referencedAssemblies)
            {
                if (string.Equals(assemblyName.Name, "IxveLor.SDK.Stub", StringComparison.Ordinal))
                {
                    version = assemblyName.Version;
                    break;
                }
            }

            if (version != null)
            {
                stubVersionByProduct[productKey] = version;
            }
        }

        internal static bool IsStubVersionAllowed(string? productKey, Version candidate)
        {
            string key = productKey ?? ResolveProductKey();
            if (key == null)
            {
                return true;
            }

            if (!stubVersionByProduct.TryGetValue(key, out var value))
            {
                return true;
            }

            return ClampVersion(value) >= ClampVersion(candidate);
        }

        private static Version ClampVersion(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        /// <summary>
        /// Reading the current process can throw. The placeholder keeps the diagnostic line usable,
        /// and the using statement disposes the Process handle.
        /// </summary>
        private static string DescribeProcess()
        {
            try
            {
                using Process process = Process.GetCurrentProcess();
                return $"[pid:{process.Id}] [{process.ProcessName}]";
            }
            catch
            {
                return "[pid:?] [?]";
            }
        }

        internal static bool IsContractsOutdated()
        {
            return contractsOutdated;
        }

        private static void SetContractsOutdated(bool value)
        {
            contractsOutdated = value;
        }

        /// <summary>
        /// Finds the contracts assembly by exact name among the assemblies already loaded in the
        /// AppDomain and reads its revision by reflection. If the assembly is absent, it returns
        /// without marking the check done, so a later call can retry. A missing field or a revision
        /// below 2 marks contracts as outdated and logs the assembly's location, version and
        /// revision. The message states that this is not a license refusal.
        /// </summary>
        private static void CheckContractsRevision()
        {
            if (contractsChecked)
            {
                return;
            }

            try
            {
                Assembly? contracts = null;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly asm in assemblies)
                {
                    if (string.Equals(asm.GetName().Name, "IxveLor.Contracts", StringComparison.Ordinal))
                    {
                        contracts = asm;
                        break;
                    }
                }

                if (contracts == null)
                {
                    return;
                }

                contractsChecked = true;

                if (!TryReadContractsRevision(contracts, out var revision) || revision < 2)
                {
                    SetContractsOutdated(true);
                    // When the field is missing, revision is null and the log shows a note to that
                    // effect instead of a number.
                    string revisionText = revision?.ToString() ?? "нет поля ContractsRevision.Current";
                    WriteDiagnostic($"LGC-1358: загруженная IxveLor.Contracts ({contracts.Location}, AssemblyVersion={contracts.GetName().Version}, ревизия={revisionText}) старше ожидаемой этим SDK.Stub (минимум {2}) " + "— вероятно, в процессе раньше загрузился другой продукт со старой копией (AssemblyVersion заморожен намеренно, LGC-335, первая загруженная копия побеждает). Функции, которым нужны новые типы Contracts, в этом процессе недоступны — это не отказ лицензии.");
                }
            }
            catch (Exception ex)
            {
                // Marked checked on failure too, so a scan that throws is not repeated on every
                // call.
                contractsChecked = true;
                WriteDiagnostic("LGC-1358: проверка ревизии Contracts не выполнена: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the public static Current field. A missing type or field gives null, and so does a
        /// value that is not a boxed int, because of the as cast. So only an int field returns
        /// true.
        /// </summary>
        internal static bool TryReadContractsRevision(Assembly contracts, out int? revision)
        {
            Type? type = contracts.GetType("IxveLor.Contracts.ContractsRevision", throwOnError: false);
            FieldInfo? fieldInfo = type?.GetField("Current", BindingFlags.Static | BindingFlags.Public);
            object? value;
            if (fieldInfo == null)
            {
                value = null;
            }
            else
            {
                value = fieldInfo.GetValue(null);
            }

            revision = value as int?;
            return revision.HasValue;
        }

        /// <summary>
        /// The dropped count is taken before writing so two threads cannot both report the same
        /// lines. A failure adds num + 1 back. For example, two failed writes leave the counter at
        /// 2, and the next successful call writes a line reporting 2 before its own line. Every
        /// exception is swallowed, so logging never reaches the caller.
        /// </summary>
        internal static void WriteDiagnostic(string message)
        {
            int num = Interlocked.Exchange(ref droppedLogLines, 0);
            try
            {
                string str = Path.Combine(DataPaths.ResolveDataDirectory(), "SDK.Stub");
                Directory.CreateDirectory(str);
                // The file name comes from the UTC date, so a new daily file starts at UTC
                // midnight, not local midnight.
                string path = Path.Combine(str, $"sdk_diag_{DateTime.UtcNow:yyyyMMdd}.log");
                RotateDiagnosticLog(str, path);
                string text = $"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}] {fingerprint} {message}";
                string contents = ((num <= 0) ? (text + Environment.NewLine) : ($"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}] {fingerprint} DiagLog: до этой строки не записано строк: {num}" + Environment.NewLine + text + Environment.NewLine));
                File.AppendAllText(path, contents);
            }
            catch
            {
                Interlocked.Add(ref droppedLogLines, num + 1);
            }
        }

        /// <summary>
        /// Pruning runs first. Then today's file is renamed with a seconds-resolution stamp once it
        /// reaches the size limit, so the append that follows creates a new file. Any error here is
        /// swallowed so that the write in WriteDiagnostic still happens.
        /// </summary>
        private static void RotateDiagnosticLog(string logDir, string diagLogPath)
        {
            try
            {
                PruneDiagnosticLogs(logDir, diagLogPath);
                if (File.Exists(diagLogPath))
                {
                    FileInfo fileInfo = new FileInfo(diagLogPath);
                    if (fileInfo.Length >= MaxDiagLogBytes)
                    {
                        string destFileName = Path.Combine(logDir, $"sdk_diag_{DateTime.UtcNow:yyyyMMdd_HHmmss}.log");
                        File.Move(diagLogPath, destFileName);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing while five or fewer files match, a count that includes today's file. Beyond
        /// that, today's file is excluded, and the rest are sorted by ordinal name so older dates
        /// come first. The earliest are deleted until four remain. For example, seven files
        /// including today's give six candidates and an excess of 2, so the two oldest are deleted.
        /// Deletes that fail are skipped.
        /// </summary>
        private static void PruneDiagnosticLogs(string logDir, string diagLogPath)
        {
            string[] files = Directory.GetFiles(logDir, "sdk_diag_*.log");
            if (files.Length <= 5)
            {
                return;
            }

            List<string> rotatedLogs = new List<string>(files.Length);
            foreach (string file in files)
            {
                if (!string.Equals(file, diagLogPath, StringComparison.OrdinalIgnoreCase))
                {
                    rotatedLogs.Add(file);
                }
            }

            rotatedLogs.Sort(StringComparer.Ordinal);
            int excess = rotatedLogs.Count - 4;
            for (int i = 0; i < excess; i++)
            {
                try
                {
                    File.Delete(rotatedLogs[i]);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shows only the first and last four characters, so "ABCDEFGHIJKL" becomes "ABCD...IJKL".
        /// Any value shorter than 8 characters is replaced entirely by asterisks.
        /// </summary>
        private static string MaskProductKey(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length < 8)
            {
                return "****";
            }

            return value.Substring(0, 4) + "..." + value.Substring(value.Length - 4);
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame. That way
        /// Assembly.GetCallingAssembly returns the application that called Initialize, not whatever
        /// would have inlined it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task<LicenseResult> Initialize(string productKey)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            // The false flag marks the asynchronous path. InitializeSync passes true.
            return StartInitializeAsync(new LicenseOptions { ProductKey = productKey }, callingAssembly, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task<LicenseResult> Initialize(LicenseOptions options)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            return StartInitializeAsync(options, callingAssembly, false);
        }

        /// <summary>
        /// Loads the type by its assembly-qualified name with throwOnError false, so a missing type
        /// gives null. The catch logs load failures that still throw, and also returns null.
        /// </summary>
        private static Type? FindCacheInvalidatorType()
        {
            try
            {
                return Type.GetType("IxveLor.Infrastructure.Plugin.SdkCacheInvalidator, IxveLor.Infrastructure", throwOnError: false);
            }
            catch (Exception ex)
            {
                WriteDiagnostic("SdkCacheInvalidator lookup failed: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Assigns CallbackCache.Instance.ApplyCacheVersion to a property on the invalidator type
        /// through reflection. SetValue with a null target requires that property to be static.
        /// Every failure path only logs, and nothing is thrown to the caller.
        /// </summary>
        private static void RegisterCacheInvalidator(Type? invalidatorType)
        {
            try
            {
                if (invalidatorType == null)
                {
                    WriteDiagnostic("SdkCacheInvalidator type not found - cache invalidation callback not registered");
                    return;
                }

                PropertyInfo? property = invalidatorType.GetProperty("CheckAndUpdateCacheVersion");
                if (property == null)
                {
                    WriteDiagnostic("CheckAndUpdateCacheVersion property not found");
                    return;
                }

                Action<long> value = CallbackCache.Instance.ApplyCacheVersion;
                property.SetValue(null, value);
                WriteDiagnostic("Cache invalidation callback registered with SdkCacheInvalidator");
            }
            catch (Exception ex)
            {
                WriteDiagnostic("Failed to register cache invalidation callback: " + ex.Message);
            }
        }

        /// <summary>
        /// Captures the calling assembly like Initialize does, passes true, and blocks in
        /// AwaitVerdictSync.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LicenseResult InitializeSync(string productKey)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            return AwaitVerdictSync(StartInitializeAsync(new LicenseOptions { ProductKey = productKey }, callingAssembly, true), productKey);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LicenseResult InitializeSync(LicenseOptions options)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            // options may be null. The product key is read with ?., so a null options object gives
            // a null key for the provisional result.
            LicenseOptions options2 = options;
            string? productKey = options?.ProductKey;
            return AwaitVerdictSync(StartInitializeAsync(options2, callingAssembly, true), productKey);
        }

        /// <summary>
        /// Waits for up to InitializeSyncTimeout. A faulted task counts as completed, and GetResult
        /// then rethrows the original exception instead of an AggregateException. On timeout, a
        /// provisional local result is prepared and a continuation is attached to the still-running
        /// task. The continuation holds the same one-slot gate array.
        /// </summary>
        private static LicenseResult AwaitVerdictSync(Task<LicenseResult> initialization, string? productKey)
        {
            RefreshContinuation continuation = new RefreshContinuation();
            continuation.cacheKey = productKey;
            bool completed;
            try
            {
                completed = initialization.Wait(InitializeSyncTimeout);
            }
            catch (AggregateException)
            {
                completed = true;
            }

            if (completed)
            {
                return initialization.GetAwaiter().GetResult();
            }

            continuation.previousResult = CheckLocalOnly(continuation.cacheKey);
            // The provisional result and the gate must exist before ContinueWith, because the
            // continuation may run at once if the task has just finished.
            continuation.completionGate = new int[1];
            initialization.ContinueWith(new Action<Task<LicenseResult>>(continuation.OnRefreshCompleted), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            WriteDiagnostic($"LGC-1352: InitializeSync — первого вердикта нет за {InitializeSyncTimeout.TotalSeconds:F0} с " + $"({MaskProductKey(continuation.cacheKey ?? "")}): отдаю временный {continuation.previousResult.ErrorCode}, если вердикт не успеет до решения; проверка продолжается в фоне");
            // Whoever moves the slot from 0 to 1 first decides the answer. If it is already
            // non-zero here, the task's own result is returned instead of the provisional one.
            if (Interlocked.CompareExchange(ref continuation.completionGate[0], 1, 0) != 0)
            {
                return initialization.GetAwaiter().GetResult();
            }

            return continuation.previousResult;
        }

        /// <summary>
        /// Usually NotCheckedYet. It becomes NetworkError with the same message when the recorded
        /// stub version is below the legacy panel version.
        /// </summary>
        internal static LicenseResult CheckLocalOnly(string? productKey)
        {
            LicenseResult licenseResult = LicenseResult.NotCheckedYet();
            if (!IsStubVersionAllowed(productKey, PanelVersions.PanelVersionLegacy))
            {
                return LicenseResult.NetworkError(licenseResult.Message);
            }

            return licenseResult;
        }

        /// <summary>
        /// Never returns null. With no verdict it returns NotCheckedYet.
        /// </summary>
        public static LicenseResult Check()
        {
            return latestResult ?? LicenseResult.NotCheckedYet();
        }

        /// <summary>
        /// An empty string also throws ArgumentNullException, not only null.
        /// </summary>
        public static ProductLicenseAccessor ForProduct(string productKey)
        {
            if (string.IsNullOrEmpty(productKey))
            {
                throw new ArgumentNullException("productKey");
            }

            return new ProductLicenseAccessor(productKey);
        }

        internal static LicenseResult? GetStoredResult(string productKey)
        {
            if (string.IsNullOrEmpty(productKey))
            {
                return null;
            }

            if (!resultCache.TryGetValue(productKey, out var value))
            {
                return null;
            }

            return value;
        }

        private static string FirstNonEmpty(string? value, string fallback)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Null or empty codes are never hard denials.
        /// </summary>
        private static bool IsHardDenial(string? code)
        {
            if (!string.IsNullOrEmpty(code))
            {
                return hardDenialCodes.Contains(code);
            }

            return false;
        }

        /// <summary>
        /// True for hard denials or for any non-empty code found in sessionErrorCodes.
        /// </summary>
        private static bool IsDenialCode(string? code)
        {
            return IsHardDenial(code) || !string.IsNullOrEmpty(code) && sessionErrorCodes.Contains(code);
        }

        /// <summary>
        /// Returns true for hard denials, for auth error codes, and for CACHE_CLOCK_MISMATCH
        /// compared case-insensitively. Every other code, including null and empty, gives false.
        /// </summary>
        private static bool IsRecoverableCode(string? code)
        {
            if (!IsHardDenial(code))
            {
                if (string.IsNullOrEmpty(code) || !authErrorCodes.Contains(code))
                {
                    return string.Equals(code, "CACHE_CLOCK_MISMATCH", StringComparison.OrdinalIgnoreCase);
                }
            }

            return true;
        }

        /// <summary>
        /// Only a non-empty product key with a code in cacheEvictingCodes goes further, and a
        /// missing code is read as UNKNOWN. The panel binding is refreshed before any decision is
        /// made. Auto stops here. Forced erases only when the signed denial is at least as new as
        /// the cached license. On and Off take the default branch, which erases unless the response
        /// came from a stale cache.
        /// </summary>
        private static void ApplyAuthoritativeDenial(LicenseResponse result, string productKey)
        {
            string text = FirstNonEmpty(result.ErrorCode, "UNKNOWN");
            if (string.IsNullOrEmpty(productKey) || !cacheEvictingCodes.Contains(text))
            {
                return;
            }

            ForgetPanelCache(result);
            LicenseRecord? denial;
            switch (EvaluateSignedDenial(result, productKey, out denial))
            {
                case DenialDecision.Auto:
                    return;
                case DenialDecision.Forced:
                    if (!IsDenialNewer(denial!, productKey))
                    {
                        return;
                    }

                    break;
                default:
                    if (result.IsFromStaleCache)
                    {
                        return;
                    }

                    break;
            }

            offlineCache?.Refresh(productKey);
            WriteDiagnostic("Authoritative denial (" + text + ") revokes the product right — offline cache erased for " + MaskProductKey(productKey));
        }

        /// <summary>
        /// With no cached license, the denial counts as newer. The cache time is the SignedAtUtc in
        /// its parsed payload, falling back to SignedAt. Equal times count as newer. For example, a
        /// cache signed at 10:00 and a denial signed at 09:59 returns false and keeps the cache.
        /// </summary>
        private static bool IsDenialNewer(LicenseRecord denial, string productKey)
        {
            SignedLicenseCache? signedLicenseCache = offlineCache?.LoadLicense(productKey);
            if (signedLicenseCache == null)
            {
                return true;
            }

            DateTime cachedAt = ParseDenialPayload(signedLicenseCache.Payload)?.SignedAtUtc ?? signedLicenseCache.SignedAt;
            bool flag = denial.SignedAtUtc.ToUniversalTime() >= cachedAt.ToUniversalTime();
            if (!flag)
            {
                WriteDiagnostic("LGC-1150: stale denial for " + MaskProductKey(productKey) + " is older than the offline cache — cache kept");
            }

            return flag;
        }

        /// <summary>
        /// Off when both payload and signature are empty, Auto when only one is present. A missing
        /// verifier or a Running status gives On. Any status other than Starting gives Auto. A
        /// verified payload becomes Forced only if it parses, is not valid, and names this exact
        /// key (ordinal comparison) with an error code in cacheEvictingCodes.
        /// </summary>
        private static DenialDecision EvaluateSignedDenial(LicenseResponse result, string productKey, out LicenseRecord? denial)
        {
            denial = null;
            if (string.IsNullOrEmpty(result.SignedPayload) && string.IsNullOrEmpty(result.Signature))
            {
                return DenialDecision.Off;
            }

            if (string.IsNullOrEmpty(result.SignedPayload) || string.IsNullOrEmpty(result.Signature))
            {
                return DenialDecision.Auto;
            }

            SyncState envelopeVerifyStatus = envelopeVerifier?.Activate(result.SignedPayload, result.Signature, result.KeyVersion) ?? SyncState.Running;
            if (envelopeVerifyStatus == SyncState.Running)
            {
                WriteDiagnostic($"LGC-1150: no key to judge the signed refusal for {MaskProductKey(productKey)} ({envelopeVerifyStatus}) — the 2.2.4 rule applies");
                return DenialDecision.On;
            }

            if (envelopeVerifyStatus != SyncState.Starting)
            {
                WriteDiagnostic($"LGC-1150: signed envelope of a refusal for {MaskProductKey(productKey)} does not verify ({envelopeVerifyStatus})");
                return DenialDecision.Auto;
            }

            LicenseRecord? signedDenialPayload = ParseDenialPayload(result.SignedPayload);
            if (signedDenialPayload == null || signedDenialPayload.IsValid || !string.Equals(signedDenialPayload.ProductKey, productKey, StringComparison.Ordinal) || string.IsNullOrEmpty(signedDenialPayload.ErrorCode) || !cacheEvictingCodes.Contains(signedDenialPayload.ErrorCode))
            {
                WriteDiagnostic("LGC-1150: signed envelope for " + MaskProductKey(productKey) + " is not a revocation of this key");
                return DenialDecision.Auto;
            }

            denial = signedDenialPayload;
            return DenialDecision.Forced;
        }

        /// <summary>
        /// Passes the response's public key and key version to the panel cache. A null or empty
        /// public key, or a missing panel cache, leaves it unchanged.
        /// </summary>
        private static void ForgetPanelCache(LicenseResponse result)
        {
            string text = result.PublicKey;
            if (text != null && text.Length > 0)
            {
                panelCache?.BindLicense(text, result.KeyVersion);
            }
        }

        /// <summary>
        /// Returns null for an empty payload or JSON that fails to deserialize. A parse error is
        /// logged rather than thrown.
        /// </summary>
        private static LicenseRecord? ParseDenialPayload(string? payloadJson)
        {
            if (string.IsNullOrEmpty(payloadJson))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<LicenseRecord>(payloadJson, jsonOptions);
            }
            catch (Exception ex)
            {
                WriteDiagnostic("LGC-1150: signed payload not readable: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Applies only to responses served from a stale cache while a panel cache exists. If the
        /// panel accepts the cached payload, null lets the response stand. Otherwise a blocked
        /// result marked as stale replaces it.
        /// </summary>
        private static LicenseResult? CheckPanelClock(string productKey, LicenseResponse result)
        {
            if (!result.IsFromStaleCache || panelCache == null)
            {
                return null;
            }

            if (panelCache.ValidateCachedPayload(productKey, result.SignedPayload))
            {
                return null;
            }

            WriteDiagnostic("LGC-178: panel verdict from its cache refused by the clock for " + MaskProductKey(productKey));
            LicenseResult licenseResult = OfflineLicenseValidator.BlockedResult(null);
            licenseResult.IsFromStaleCache = true;
            return licenseResult;
        }

        /// <summary>
        /// The code defaults to UNKNOWN. The message is the translated code, falling back to the
        /// server message and then a localized generic text. CACHE_CLOCK_MISMATCH maps to the
        /// validator's blocked result carrying the raw server message. Hard denials become Blocked
        /// and every other code becomes Unavailable. The stale-cache flag is copied from the
        /// response.
        /// </summary>
        private static LicenseResult BuildFailureResult(LicenseResponse result)
        {
            string text = FirstNonEmpty(result.ErrorCode, "UNKNOWN");
            string text2 = Localizer.TranslateCode(text, FirstNonEmpty(result.ErrorMessage, Localizer.Translate("Verify.Failed", "Ошибка проверки лицензии")));
            LicenseResult licenseResult = (string.Equals(text, "CACHE_CLOCK_MISMATCH", StringComparison.OrdinalIgnoreCase) ? OfflineLicenseValidator.BlockedResult(result.ErrorMessage) : (IsHardDenial(text) ? LicenseResult.Blocked(text, text2, null) : LicenseResult.Unavailable(text, text2, null)));
            licenseResult.IsFromStaleCache = result.IsFromStaleCache;
            return licenseResult;
        }

        /// <summary>
        /// Only ProbeException is turned into null. Other exceptions reach the caller.
        /// </summary>
        private static string? ReadMachineIdSafe()
        {
            try
            {
                return client.GetFingerprintDetails();
            }
            catch (ProbeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Until a stable fingerprint is cached, each call rebuilds the assembly report and logs it
        /// when it isn't null.
        /// </summary>
        private static string? ResolveMachineId()
        {
            if (cachedMachineId != null)
            {
                return cachedMachineId;
            }

            string text = AssemblyReport.BuildReport();
            if (text != null)
            {
                WriteDiagnostic(text);
            }

            bool stable;
            string text2 = client.TryGetFingerprint(out stable);
            if (text2 != null && stable)
            {
                cachedMachineId = text2;
            }

            return text2;
        }

        /// <summary>
        /// Callers whose recorded stub version is below the current panel version get a
        /// NetworkError. Others get Unavailable with the machine-not-identified code. The two
        /// factory methods differ only in the localized message.
        /// </summary>
        internal static LicenseResult MachineUnrecognizedResult(string? productKey)
        {
            string message = Localizer.Translate("Machine.NotRecognized", "Платформа сейчас не опознала этот компьютер. Проверка повторится сама — при связи откройте панель.");
            if (!IsStubVersionAllowed(productKey, PanelVersions.PanelVersionCurrent))
            {
                return LicenseResult.NetworkError(message);
            }

            return LicenseResult.Unavailable("MACHINE_NOT_IDENTIFIED", message, null);
        }

        internal static LicenseResult MachineNotIdentifiedResult(string? productKey)
        {
            string message = Localizer.Translate("Machine.NotIdentified", "Проверка лицензии ещё идёт: Windows не сразу отдала данные компьютера. Проверка повторится сама.");
            if (!IsStubVersionAllowed(productKey, PanelVersions.PanelVersionCurrent))
            {
                return LicenseResult.NetworkError(message);
            }

            return LicenseResult.Unavailable("MACHINE_NOT_IDENTIFIED", message, null);
        }

        /// <summary>
        /// IsValid is read once. A null action still returns true when the license is valid.
        /// </summary>
        public static bool Protect(Action? action, Action? onBlocked = null)
        {
            if (IsValid)
            {
                action?.Invoke();
                return true;
            }

            onBlocked?.Invoke();
            return false;
        }

        /// <summary>
        /// onBlocked is required. It receives the latest verdict, or NotCheckedYet when there is
        /// none.
        /// </summary>
        public static bool Protect(Action? action, Action<LicenseResult> onBlocked)
        {
            if (onBlocked == null)
            {
                throw new ArgumentNullException("onBlocked");
            }

            if (IsValid)
            {
                action?.Invoke();
                return true;
            }

            onBlocked(latestResult ?? LicenseResult.NotCheckedYet());
            return false;
        }

        /// <summary>
        /// A missing delegate on either path yields default(T), which is null for reference types.
        /// </summary>
        public static T Protect<T>(Func<T>? action, Func<T>? onBlocked = null)
        {
            if (IsValid)
            {
                return action == null ? default(T)! : action();
            }

            return onBlocked == null ? default(T)! : onBlocked();
        }

        public static T Protect<T>(Func<T>? action, Func<LicenseResult, T> onBlocked)
        {
            if (onBlocked == null)
            {
                throw new ArgumentNullException("onBlocked");
            }

            if (IsValid)
            {
                return action == null ? default(T)! : action();
            }

            return onBlocked(latestResult ?? LicenseResult.NotCheckedYet());
        }

        /// <summary>
        /// Requires a valid verdict first, so features from a denied result never count. Names are
        /// compared case-insensitively, and an empty name is always false.
        /// </summary>
        public static bool HasFeature(string featureName)
        {
            if (string.IsNullOrEmpty(featureName))
            {
                return false;
            }

            if (!(latestResult?.IsValid).GetValueOrDefault())
            {
                return false;
            }

            if (latestResult?.Features != null)
            {
                IReadOnlyList<string> features = latestResult.Features;
                foreach (string b in features)
                {
                    if (string.Equals(b, featureName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the action only when HasFeature passes. Otherwise onMissing runs, if given, and the
        /// method returns false.
        /// </summary>
        public static bool RequireFeature(string featureName, Action? action, Action? onMissing = null)
        {
            if (HasFeature(featureName))
            {
                action?.Invoke();
                return true;
            }

            onMissing?.Invoke();
            return false;
        }
    }
}
