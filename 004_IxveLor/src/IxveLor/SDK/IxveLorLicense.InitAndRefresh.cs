/*
 * Initializes licensing for a product, then lets callers re-check, invalidate, open a panel for,
 * or release that product's license. StartInitializeAsync validates the options and writes
 * diagnostics, then runs StartCacheInvalidationAsync either inline or on the thread pool. Under
 * refreshGate, that method builds the shared pipe and cache objects on first use, records the
 * options and a fresh session key for the product key, and stores the first verdict. The public
 * methods read those static fields afterwards and skip their pipe steps while the fields are still
 * null.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using LicenseCaching;
using Licensing;
using Task = System.Threading.Tasks.Task;

// ReSharper disable once CheckNamespace
namespace IxveLor.SDK
{
    public static partial class IxveLorLicense
    {
        /// <summary>
        /// Argument checks and diagnostics run on the caller's thread. Only the cache and license
        /// work can be moved to the thread pool.
        /// </summary>
        static async Task<LicenseResult> StartInitializeAsync(LicenseOptions options, Assembly callingAssembly, bool useBackgroundThread)
        {
            if (options == null)
            {
                throw new ArgumentNullException(StringCache.Fy());
            }

            Localizer.DetectLanguage();
            // The stub version is recorded before Validate runs, so it is already recorded if
            // validation throws.
            RecordStubVersion(options.ProductKey, callingAssembly);
            options.Validate();
            CheckContractsRevision();

            string report = AssemblyReport.BuildReport();
            if (report != null)
            {
                WriteDiagnostic(report);
            }

            // The invalidator type is looked up here, before any thread switch, and is handed on
            // so it can be registered after the first verdict.
            Type invalidatorType = FindCacheInvalidatorType();
            client.ResetProvider();

            // With useBackgroundThread, the synchronous start of StartCacheInvalidationAsync runs
            // on a pool thread instead of the caller's. Both branches return the same result.
            if (useBackgroundThread)
            {
                return await Task.Run(() => StartCacheInvalidationAsync(options, invalidatorType)).ConfigureAwait(false);
            }

            return await StartCacheInvalidationAsync(options, invalidatorType).ConfigureAwait(false);
        }

        /// <summary>
        /// callerType receives the type found by FindCacheInvalidatorType.
        /// </summary>
        static async Task<LicenseResult> StartCacheInvalidationAsync(LicenseOptions options, Type callerType)
        {
            LicenseResult result;
            // The gate covers every shared-field write and the first license check. The finally
            // block releases it even when the check throws.
            await refreshGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The clients are built once. Later initializations for other product keys reuse
                // them, so those calls' IpcTimeoutSeconds, Logger and GracePeriodDays do not reach
                // these objects.
                if (!initialized)
                {
                    // Seconds become milliseconds for both timeouts, so 30 becomes 30000.
                    clockGuard = new PipeRequestClient(options.IpcTimeoutSeconds * 1000, options.IpcTimeoutSeconds * 1000, options.Logger, null);
                    offlineCache = new LicenseCacheManager(options.Logger);
                    envelopeVerifier = new LicenseClient(options.Logger);
                    // panelCache wraps offlineCache and envelopeVerifier, so those two must exist
                    // before this line.
                    panelCache = new OfflineLicenseValidator(offlineCache, envelopeVerifier, options.GracePeriodDays, options.Logger);
                }

                // A new key is made on every initialization. It goes into pathCache and
                // lastProductKey, which holds this session key rather than the product key.
                string sessionKey = Guid.NewGuid().ToString(StringCache.GetString10());
                // Initializing the same product key again overwrites its earlier options and
                // session key.
                optionsCache[options.ProductKey] = options;
                pathCache[options.ProductKey] = sessionKey;
                (offlineCache as LicenseCacheManager)?.RegisterDirectory(options.ProductKey, options.CacheDirectory);
                // currentOptions makes this product the default for InvalidateCacheAsync,
                // OpenPanelAsync and the parameterless RefreshAsync.
                currentOptions = options;
                lastProductKey = sessionKey;

                // The first check is passed no cancellation token, so initialization cannot be
                // cancelled here.
                result = await CheckLicenseAsync(options.ProductKey, default(CancellationToken)).ConfigureAwait(false);
                StoreVerdict(options.ProductKey, result);
                latestResult = result;
                // The initialized flag is set only after a verdict is produced. If CheckLicenseAsync
                // throws, the finally block still releases the gate, and the next call builds the
                // clients again.
                initialized = true;
                // TrySetResult completes pendingResult only once. Later initializations leave it
                // holding the first verdict.
                pendingResult.TrySetResult(result);
            }
            finally
            {
                refreshGate.Release();
            }

            // Registration happens outside the gate, and only when the check returned rather than
            // threw.
            RegisterCacheInvalidator(callerType);

            if (options.CheckForUpdatesOnInit)
            {
                // The local copy pins the client the background task uses, even if the field
                // changes later.
                PipeRequestClient updateClient = clockGuard;
                // The update check is not awaited. The verdict is returned at once, and the task's
                // failures are not observed here.
                _ = Task.Run(() => StartCheckForUpdates(options, updateClient, CancellationToken.None));
            }

            return result;
        }

        public static async Task InvalidateCacheAsync(string? productKey = null, CancellationToken cancellationToken = default)
        {
            // A null productKey falls back to the current product. If neither exists, the method
            // logs and returns without doing anything.
            string? key = productKey ?? currentOptions?.ProductKey;
            if (string.IsNullOrEmpty(key))
            {
                WriteDiagnostic(StringCache.FZ());
                return;
            }

            WriteDiagnostic(StringCache.Fz() + MaskProductKey(key));
            // The offline cache is refreshed even when no pipe client exists yet.
            offlineCache?.Refresh(key);

            if (clockGuard == null)
            {
                return;
            }

            // Pipe failures are logged and swallowed. Unlike RefreshAsync, no new license check
            // follows.
            try
            {
                var request = new LicenseRequest { RequestType = MemberVisibility.Open, ProductKey = key };
                await clockGuard.SendAsync(request, cancellationToken).ConfigureAwait(false);
                WriteDiagnostic(StringCache.fA());
            }
            catch (Exception ex)
            {
                WriteDiagnostic(StringCache.fa() + ex.Message);
            }
        }

        public static async Task OpenPanelAsync(string page, CancellationToken cancellationToken = default)
        {
            // Both fields are set only by initialization, so this method does nothing beforehand.
            if (currentOptions == null || clockGuard == null)
            {
                WriteDiagnostic(StringCache.fB());
                return;
            }

            WriteDiagnostic(StringCache.fb() + page + StringCache.fC() + MaskProductKey(currentOptions.ProductKey ?? StringCache.GetString22()));

            try
            {
                // Short-circuit: OpenPanelTarget is tried only when the pipe is unavailable. If it
                // returns false, the request is still sent over the pipe below.
                if (!clockGuard.IsPipeAvailable() && OpenPanelTarget(page, currentOptions.ProductKey))
                {
                    return;
                }

                var request = new LicenseRequest { RequestType = MemberVisibility.Sign, NavigateTo = page, ProductKey = currentOptions.ProductKey };
                await clockGuard.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WriteDiagnostic(StringCache.fc() + ex.Message);
            }
        }

        /// <summary>
        /// The cache and pipe steps are skipped when state is missing, but CheckLicenseAsync still
        /// runs and replaces latestResult.
        /// </summary>
        public static async Task<LicenseResult> RefreshAsync(CancellationToken cancellationToken = default)
        {
            WriteDiagnostic(StringCache.fD());
            if (currentOptions != null && offlineCache != null)
            {
                offlineCache.Refresh(currentOptions.ProductKey);
            }

            if (currentOptions != null && clockGuard != null)
            {
                try
                {
                    var request = new LicenseRequest { RequestType = MemberVisibility.Open, ProductKey = currentOptions.ProductKey };
                    await clockGuard.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    WriteDiagnostic(StringCache.fd());
                }
                catch (Exception ex)
                {
                    WriteDiagnostic(StringCache.fE() + ex.Message);
                }
            }

            latestResult = await CheckLicenseAsync(cancellationToken).ConfigureAwait(false);
            // The new verdict is stored per product only when a current product key is known.
            if (currentOptions?.ProductKey != null)
            {
                StoreVerdict(currentOptions.ProductKey, latestResult);
            }

            return latestResult;
        }

        /// <summary>
        /// Unlike the parameterless overload, this leaves latestResult and currentOptions
        /// untouched. A null key yields a Blocked result, and a key never initialized yields an
        /// Unavailable result, both without any pipe call or check.
        /// </summary>
        public static async Task<LicenseResult> RefreshAsync(string productKey, CancellationToken cancellationToken = default)
        {
            if (productKey == null)
            {
                return LicenseResult.Blocked(StringCache.fe(), Localizer.Translate(StringCache.dw(), StringCache.fF()), null);
            }

            WriteDiagnostic(StringCache.ff() + MaskProductKey(productKey));
            if (!optionsCache.TryGetValue(productKey, out _))
            {
                WriteDiagnostic(StringCache.fG() + MaskProductKey(productKey));
                return LicenseResult.Unavailable(StringCache.FL(), Localizer.Translate(StringCache.dx(), StringCache.fg()), null);
            }

            offlineCache?.Refresh(productKey);

            if (clockGuard != null)
            {
                try
                {
                    var request = new LicenseRequest { RequestType = MemberVisibility.Open, ProductKey = productKey };
                    await clockGuard.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    WriteDiagnostic(StringCache.fd());
                }
                catch (Exception ex)
                {
                    WriteDiagnostic(StringCache.fE() + ex.Message);
                }
            }

            LicenseResult result = await CheckLicenseAsync(productKey, cancellationToken).ConfigureAwait(false);
            StoreVerdict(productKey, result);
            return result;
        }

        public static async Task ReleaseSessionAsync(string productKey, CancellationToken cancellationToken = default)
        {
            // The release result is discarded, so callers of this method cannot see failures.
            await StartReleaseSessionWithResult(productKey, cancellationToken).ConfigureAwait(false);
        }

        internal static async Task<SessionReleaseResult> StartReleaseSessionWithResult(string productKey, CancellationToken cancellationToken)
        {
            WriteDiagnostic(StringCache.fH() + MaskProductKey(productKey ?? string.Empty));
            // The active product is cleared before the arguments are checked, so even a rejected
            // release clears it.
            ClearActiveProduct(productKey);

            if (string.IsNullOrEmpty(productKey) || clockGuard == null)
            {
                return SessionReleaseResult.Error(StringCache.fh(), Localizer.Translate(StringCache.Eg(), StringCache.fI()));
            }

            // Passing nulls updates the session entry and returns it through entry. Its Key()
            // supplies the token sent with the release request.
            UpdateSession(productKey, null, null, out CacheEntry entry);
            // The heartbeat check runs before the token is checked, so it runs whether or not a
            // token is found.
            StopHeartbeatIfIdle();
            string? sessionToken = entry?.Key();
            if (string.IsNullOrEmpty(sessionToken))
            {
                return SessionReleaseResult.Error(StringCache.fh(), Localizer.Translate(StringCache.Eg(), StringCache.fI()));
            }

            try
            {
                var request = new LicenseRequest { RequestType = MemberVisibility.Rename, ProductKey = productKey, SessionToken = sessionToken };
                LicenseResponse response = await clockGuard.SendAsync(request, cancellationToken).ConfigureAwait(false);

                if (!response.Success)
                {
                    WriteDiagnostic(StringCache.fi() + response.ErrorCode);
                    // A missing error code falls back to a default code, and a missing message
                    // falls back to a translated default text.
                    string code = FirstNonEmpty(response.ErrorCode, StringCache.GetString303());
                    return SessionReleaseResult.Error(
                        code,
                        Localizer.TranslateCode(code, FirstNonEmpty(response.ErrorMessage, Localizer.Translate(StringCache.Ei(), StringCache.fJ()))));
                }

                WriteDiagnostic(StringCache.fj());
                return SessionReleaseResult.Success();
            }
            catch (Exception ex)
            {
                WriteDiagnostic(StringCache.fK() + ex.Message);
                return SessionReleaseResult.Error(StringCache.Fq(), ex.Message);
            }
        }
    }
}
