/*
 * Runs license checks, heartbeats and bulk refreshes against a licensing panel reached through
 * clockGuard. Both CheckLicenseAsync overloads follow the same path. They make sure the panel's
 * pipe is up, starting the panel if needed. They resolve a machine id, send a Verify request, and
 * then either handle a denial or verify the signed reply. At each failure point they fall back to
 * the verdict cached by the panel. StartSendHeartbeat keeps a session alive with Restore requests
 * and expires it on the third counted failure. StartCacheCleanup re-runs the per-product overload
 * for each key and republishes latestResult. All of these share static state (currentOptions,
 * clockGuard, optionsCache, pathCache, resultCache, panelCache), which must be configured before
 * any check can return more than an Unavailable result.
 */
using System.Diagnostics;
using App.Strings;
using IxveLor.Contracts.Licensing;
using Licensing;

namespace IxveLor.SDK;

public static partial class IxveLorLicense
{
    /// <summary>
    /// Re-checks every listed product, stores each verdict and then
    /// republishes the verdict of the currently configured product.
    /// </summary>
    private static async Task StartCacheCleanup(List<string> productKeys)
    {
        WriteDiagnostic($"{StringCache.RefreshAllPrefix()}{productKeys.Count}{StringCache.RefreshAllSuffix()}");

        // Products are checked one after another, each awaited before the next starts, so a slow
        // panel delays the whole refresh.
        foreach (var productKey in productKeys)
        {
            try
            {
                // Refreshes can't be cancelled, since CancellationToken.None is passed. A key with
                // no entry in optionsCache still yields an Unavailable result rather than an
                // exception, and that result is stored like any other.
                var result = await CheckLicenseAsync(productKey, CancellationToken.None).ConfigureAwait(false);
                // Verdicts are stored whether or not they are valid, so a denial replaces an
                // earlier valid entry for that key.
                StoreVerdict(productKey, result);
                WriteDiagnostic($"{StringCache.RefreshedPrefix()}{MaskProductKey(productKey)}{StringCache.RefreshedValidLabel()}{result.IsValid}{StringCache.PlanLabel()}{result.PlanTier}");
            }
            catch (Exception ex)
            {
                // An exception from the check or the store is logged and the loop moves on, so one
                // failing key leaves its previous verdict in place without stopping the others.
                WriteDiagnostic(StringCache.RefreshFailedPrefix() + MaskProductKey(productKey) + StringCache.GetString12() + ex.Message);
            }
        }

        // latestResult changes only if resultCache holds an entry for the configured product. That
        // entry may come from an earlier run if the key wasn't in productKeys. With no configured
        // product or no entry, latestResult keeps its old value.
        if (currentOptions?.ProductKey != null && resultCache.TryGetValue(currentOptions.ProductKey, out var latest))
            latestResult = latest;

        WriteDiagnostic(StringCache.RefreshAllDone());
    }

    /// <summary>
    /// Sends a heartbeat for the product's session. Returns true when the
    /// session is still alive (or the heartbeat was throttled); the session
    /// is expired after three consecutive failures.
    /// </summary>
    private static async Task<bool> StartSendHeartbeat(string productKey, bool forceRefresh, CancellationToken cancellationToken)
    {
        // Failures are counted in session.attempts, which persists across calls. This method only
        // ever increments it, never resets it.
        const int maxHeartbeatFailures = 3;

        // An empty key or a missing clockGuard gives false with no log and no session change.
        if (string.IsNullOrEmpty(productKey) || clockGuard == null)
            return false;

        // With no session found, nothing is expired; the caller just sees false.
        var session = FindSession(productKey);
        if (session == null)
            return false;

        var sessionToken = session.Key();
        // A session without a token is expired at once, without waiting for the failure count.
        if (string.IsNullOrEmpty(sessionToken))
        {
            WriteDiagnostic(StringCache.HeartbeatMissingToken());
            ExpireSession(productKey, session, StringCache.MissingTokenCode(),
                Localizer.Translate(StringCache.MissingTokenKey(), StringCache.MissingTokenText()));
            return false;
        }

        // Unforced heartbeats go through RateLimits. When throttled, the method reports true so
        // callers treat the session as alive without any request being sent. A forced refresh
        // bypasses the limiter.
        if (!forceRefresh && !RateLimits.TryAcquireCheck())
        {
            WriteDiagnostic(StringCache.HeartbeatThrottled());
            return true;
        }

        // These stay null unless the failure threshold is reached. Below it, the method returns
        // false without expiring the session.
        string? failureCode = null;
        string? failureDetail = null;

        try
        {
            var request = new global::Licensing.LicenseRequest
            {
                RequestType = MemberVisibility.Restore,
                ProductKey = productKey,
                SessionToken = sessionToken,
            };

            // A forced refresh uses the overload that takes retryTimeout; a normal heartbeat uses
            // only the caller's token.
            var response = forceRefresh
                ? await clockGuard.SendAsync(request, retryTimeout, cancellationToken).ConfigureAwait(false)
                : await clockGuard.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (response.Success)
            {
                // The new entry keeps the token, interval and version. It takes the expiry from
                // the response, or the session's current Deadline() when none is sent.
                // Interlocked.Read gives an atomic read of the 64-bit version while other threads
                // may change it.
                UpdateSession(productKey, session,
                    new CacheEntry(sessionToken, response.SessionExpiresAt ?? session.Deadline(), session.IntervalSeconds(), Interlocked.Read(ref session.version)),
                    out _);
                return true;
            }

            // Interlocked.Increment keeps the count correct when heartbeats overlap. For example,
            // attempts at 2 becomes 3, which meets the limit of 3, so the session is expired with
            // the response's error code.
            var failures = Interlocked.Increment(ref session.attempts);
            WriteDiagnostic($"{StringCache.HeartbeatFailedPrefix()}{failures}{StringCache.AttemptOfLabel()}{maxHeartbeatFailures}{StringCache.ReasonLabel()}{response.ErrorCode}");
            if (failures >= maxHeartbeatFailures)
            {
                // When the panel gives no error code or message, a fixed heartbeat code and a
                // translated default text are used.
                failureCode = FirstNonEmpty(response.ErrorCode, StringCache.HeartbeatFailedCode());
                failureDetail = Localizer.TranslateCode(failureCode,
                    FirstNonEmpty(response.ErrorMessage, Localizer.Translate(StringCache.HeartbeatFailedKey(), StringCache.HeartbeatFailedText())));
            }
        }
        catch (Exception ex)
        {
            // Exceptions count as failed attempts just like denials. This includes cancellation
            // through cancellationToken.
            var failures = Interlocked.Increment(ref session.attempts);
            WriteDiagnostic($"{StringCache.HeartbeatErrorPrefix()}{failures}{StringCache.AttemptOfLabel()}{maxHeartbeatFailures}{StringCache.ReasonLabel()}{ex.Message}");
            if (failures >= maxHeartbeatFailures)
            {
                failureCode = StringCache.HeartbeatErrorCode();
                failureDetail = ex.Message;
            }
        }

        // ExpireSession runs outside the try, so an exception it throws reaches the caller instead
        // of being counted as a failure.
        if (failureCode != null)
            ExpireSession(productKey, session, failureCode, failureDetail ?? string.Empty);

        // Every non-success path ends here with false, whether or not the session was expired.
        return false;
    }

    /// <summary>
    /// Checks the configured product's license with the local licensing panel.
    /// Falls back to the panel's cached verdict when the panel can't be
    /// reached or the response can't be verified.
    /// </summary>
    public static async Task<LicenseResult> CheckLicenseAsync(CancellationToken cancellationToken = default)
    {
        WriteDiagnostic(StringCache.CheckStarted());
        // Without configured options or a clockGuard, an Unavailable result is returned and the
        // panel is never contacted.
        if (currentOptions == null || clockGuard == null)
        {
            WriteDiagnostic(StringCache.NotConfiguredLog());
            return LicenseResult.Unavailable(
                StringCache.NotConfiguredMessage(),
                Localizer.Translate(StringCache.NotConfiguredKey(), StringCache.NotConfiguredText()),
                null);
        }

        // The product key may be null; masked logging below substitutes StringCache.GetString22()
        // for it.
        var productKey = currentOptions.ProductKey;

        try
        {
            var connected = clockGuard.IsPipeAvailable();
            WriteDiagnostic($"{StringCache.PanelConnectedLabel()}{connected}");
            // If the pipe is down and TryStartPanel succeeds, the check goes on without re-testing
            // the pipe. A send that still fails ends in the catch block.
            if (!connected)
            {
                currentOptions.Logger?.Info(StringCache.PanelNotRunning());
                WriteDiagnostic(StringCache.PanelNotRunning());
                if (!TryStartPanel())
                {
                    WriteDiagnostic(StringCache.PanelStartFailed());
                    // Empty features are cached before the panel cache is read, so a cached
                    // verdict may be served alongside an empty feature set.
                    CacheEmptyFeatures(productKey);
                    var cached = ReadPanelCache(currentOptions.ProductKey);
                    if (cached != null)
                    {
                        WriteDiagnostic(StringCache.ServingCachedResult());
                        return cached;
                    }
                    // With neither a running panel nor a cached verdict, a refresh is scheduled
                    // and a busy result is returned at once.
                    ScheduleRefresh(currentOptions.ProductKey);
                    return GetPanelBusyResult();
                }
            }

            WriteDiagnostic(StringCache.CheckingProductPrefix() + MaskProductKey(productKey ?? StringCache.GetString22()));
            var machineId = ResolveMachineId();
            // A machine id is required; without one, the check returns before any request is
            // built.
            if (machineId == null)
            {
                WriteDiagnostic(StringCache.NoMachineIdPrefix() + MaskProductKey(productKey ?? StringCache.GetString22()) + StringCache.NoMachineIdSuffix());
                return MachineNotIdentifiedResult(productKey);
            }

            var request = new global::Licensing.LicenseRequest
            {
                RequestType = MemberVisibility.Verify,
                ProductKey = productKey,
                PluginVersion = currentOptions.PluginVersion,
                PluginInstanceId = lastProductKey,
                HostApplicationName = GetCurrentProcessName(),
                HostProcessId = Process.GetCurrentProcess().Id,
                MachineFingerprint = machineId,
                ComponentHashes = ReadMachineIdSafe(),
            };

            var response = await clockGuard.SendAsync(request, cancellationToken).ConfigureAwait(false);
            WriteDiagnostic($"{StringCache.ResponseSuccessLabel()}{response.Success}{StringCache.ResponseErrorLabel()}{response.ErrorCode}{StringCache.ResponseStatusLabel()}{response.Status}{StringCache.PlanLabel()}{response.PlanTier}");
            // Null features are joined as an empty list so the log line can always be built.
            WriteDiagnostic(StringCache.FeaturesPrefix() + string.Join(StringCache.GetString199(), response.Features ?? new List<string>()) + StringCache.FeaturesSuffix());

            if (!response.Success)
            {
                currentOptions.Logger?.Warning(StringCache.GetString281() + response.ErrorCode);
                WriteDiagnostic(StringCache.DeniedPrefix() + response.ErrorCode + StringCache.DeniedDetailLabel() + response.ErrorMessage);
                // ApplyErrorCode runs on every denial, before any cache fallback is chosen.
                ApplyErrorCode(productKey, response.ErrorCode);

                // The cached verdict is only consulted when IsRecoverableCode returns false. When
                // it returns true, the denial is logged as authoritative and the cache is skipped.
                if (!IsRecoverableCode(response.ErrorCode))
                {
                    var cachedOnDenial = ReadPanelCache(currentOptions.ProductKey);
                    if (cachedOnDenial != null)
                    {
                        WriteDiagnostic(StringCache.ServingCacheAfterDenial());
                        return cachedOnDenial;
                    }
                }
                else
                {
                    WriteDiagnostic(StringCache.AuthoritativeDenialPrefix() + response.ErrorCode + StringCache.AuthoritativeDenialSuffix());
                }

                // Reached by the authoritative branch and by a non-recoverable denial that has no
                // cached verdict.
                ApplyAuthoritativeDenial(response, productKey);
                return BuildFailureResult(response);
            }

            var publicKey = response.PublicKey;
            // Any public key in the response is bound to panelCache before VerifyLiveResponse
            // runs.
            if (!string.IsNullOrEmpty(publicKey))
                panelCache?.BindLicense(publicKey, response.KeyVersion);

            var verified = VerifyLiveResponse(productKey, response, currentOptions.Logger,
                out var failureReason, out var featureKeys, out var featureNames,
                out var expiresAt, out var signedValid, out var signedPayload);
            // The signed verdict is applied even when verification returns null, using whatever
            // the out values hold.
            ApplySignedVerdict(productKey, signedValid, signedPayload, featureKeys, featureNames, expiresAt);

            if (verified != null)
            {
                // A non-null clock result replaces a verified result. The signed license is stored
                // only when the clock check passes.
                var clockResult = CheckPanelClock(productKey, response);
                if (clockResult != null)
                    return clockResult;
                panelCache?.StoreSignedLicense(currentOptions.ProductKey, response);
                return verified;
            }

            currentOptions.Logger?.Warning(StringCache.VerificationFailedPrefix() + failureReason + StringCache.VerificationFailedSuffix());
            WriteDiagnostic($"{StringCache.VerificationFailedLogPrefix()}{failureReason}{StringCache.VerificationFailedProductLabel()}{MaskProductKey(currentOptions.ProductKey ?? StringCache.GetString22())}{StringCache.VerificationFailedLogSuffix()}");

            // After a verification failure, a cached verdict wins over any failure-specific
            // result.
            var fallback = ReadPanelCache(currentOptions.ProductKey);
            if (fallback != null)
                return fallback;

            if (failureReason == StringCache.GetString0())
                return MachineUnrecognizedResult(currentOptions.ProductKey);

            // The localized text depends on whether failureReason equals AlternateDenialCode().
            // The stale-cache flag is copied from the response so callers can tell it apart.
            var blocked = LicenseResult.Blocked(
                failureReason,
                failureReason == StringCache.AlternateDenialCode()
                    ? Localizer.Translate(StringCache.AlternateDenialKey(), StringCache.AlternateDenialText())
                    : Localizer.Translate(StringCache.DenialKey(), StringCache.DenialText()),
                null);
            blocked.IsFromStaleCache = response.IsFromStaleCache;
            return blocked;
        }
        catch (Exception ex)
        {
            // Any exception, including OperationCanceledException, becomes a cached verdict if one
            // exists or otherwise a NetworkError result, so cancellation is never rethrown.
            currentOptions.Logger?.Error(StringCache.CheckErrorPrefix() + ex.Message);
            CacheEmptyFeatures(productKey);
            var cachedOnError = ReadPanelCache(currentOptions.ProductKey);
            if (cachedOnError != null)
                return cachedOnError;
            return LicenseResult.NetworkError(ex.Message);
        }
    }

    /// <summary>
    /// Checks the license of a product registered with its own options.
    /// </summary>
    public static async Task<LicenseResult> CheckLicenseAsync(string productKey, CancellationToken cancellationToken = default)
    {
        // Only null is rejected here; an empty key goes on to the optionsCache lookup.
        if (productKey == null)
        {
            return LicenseResult.Blocked(
                StringCache.MissingProductKeyCode(),
                Localizer.Translate(StringCache.MissingProductKeyKey(), StringCache.MissingProductKeyText()),
                null);
        }

        WriteDiagnostic(StringCache.CheckingProductKeyPrefix() + MaskProductKey(productKey));
        // The product must be registered in optionsCache. Its own logger and plugin version are
        // used in place of currentOptions.
        if (!optionsCache.TryGetValue(productKey, out var options) || clockGuard == null)
        {
            WriteDiagnostic(StringCache.ProductNotRegistered());
            return LicenseResult.Unavailable(
                StringCache.NotConfiguredMessage(),
                Localizer.Translate(StringCache.NotConfiguredKey(), StringCache.NotConfiguredText()),
                null);
        }

        // If the key has no pathCache entry, instanceId stays null and the request is sent without
        // an instance id.
        pathCache.TryGetValue(productKey, out var instanceId);

        try
        {
            var connected = clockGuard.IsPipeAvailable();
            WriteDiagnostic($"{StringCache.PanelConnectedLabel()}{connected}");
            if (!connected)
            {
                options.Logger?.Info(StringCache.PanelNotRunning());
                WriteDiagnostic(StringCache.PanelNotRunning());
                // From here on, the flow mirrors the parameterless overload, but every cache read,
                // store and result is keyed by productKey.
                if (!TryStartPanel())
                {
                    WriteDiagnostic(StringCache.PanelStartFailed());
                    CacheEmptyFeatures(productKey);
                    var cached = ReadPanelCache(productKey);
                    if (cached != null)
                    {
                        WriteDiagnostic(StringCache.ServingCachedResult());
                        return cached;
                    }
                    ScheduleRefresh(productKey);
                    return GetPanelBusyResult();
                }
            }

            WriteDiagnostic(StringCache.CheckingProductPrefix() + MaskProductKey(productKey));
            var machineId = ResolveMachineId();
            if (machineId == null)
            {
                WriteDiagnostic(StringCache.NoMachineIdPrefix() + MaskProductKey(productKey) + StringCache.NoMachineIdSuffix());
                return MachineNotIdentifiedResult(productKey);
            }

            var request = new global::Licensing.LicenseRequest
            {
                RequestType = MemberVisibility.Verify,
                ProductKey = productKey,
                PluginVersion = options.PluginVersion,
                PluginInstanceId = instanceId,
                HostApplicationName = GetCurrentProcessName(),
                HostProcessId = Process.GetCurrentProcess().Id,
                MachineFingerprint = machineId,
                ComponentHashes = ReadMachineIdSafe(),
            };

            var response = await clockGuard.SendAsync(request, cancellationToken).ConfigureAwait(false);
            WriteDiagnostic($"{StringCache.ResponseSuccessLabel()}{response.Success}{StringCache.ResponseErrorLabel()}{response.ErrorCode}{StringCache.ResponseStatusLabel()}{response.Status}{StringCache.PlanLabel()}{response.PlanTier}");
            WriteDiagnostic(StringCache.FeaturesPrefix() + string.Join(StringCache.GetString199(), response.Features ?? new List<string>()) + StringCache.FeaturesSuffix());

            if (!response.Success)
            {
                options.Logger?.Warning(StringCache.GetString281() + response.ErrorCode);
                WriteDiagnostic(StringCache.DeniedPrefix() + response.ErrorCode + StringCache.DeniedDetailLabel() + response.ErrorMessage);
                ApplyErrorCode(productKey, response.ErrorCode);

                // The same inverted test applies here: the cache is served only when the code is
                // not reported as recoverable.
                if (!IsRecoverableCode(response.ErrorCode))
                {
                    var cachedOnDenial = ReadPanelCache(productKey);
                    if (cachedOnDenial != null)
                    {
                        WriteDiagnostic(StringCache.ServingCacheAfterDenial());
                        return cachedOnDenial;
                    }
                }
                else
                {
                    WriteDiagnostic(StringCache.AuthoritativeDenialPrefix() + response.ErrorCode + StringCache.AuthoritativeDenialSuffix());
                }

                ApplyAuthoritativeDenial(response, productKey);
                return BuildFailureResult(response);
            }

            var publicKey = response.PublicKey;
            if (!string.IsNullOrEmpty(publicKey))
                panelCache?.BindLicense(publicKey, response.KeyVersion);

            // Verification is logged through this product's logger rather than the configured one.
            var verified = VerifyLiveResponse(productKey, response, options.Logger,
                out var failureReason, out var featureKeys, out var featureNames,
                out var expiresAt, out var signedValid, out var signedPayload);
            ApplySignedVerdict(productKey, signedValid, signedPayload, featureKeys, featureNames, expiresAt);

            if (verified != null)
            {
                var clockResult = CheckPanelClock(productKey, response);
                if (clockResult != null)
                    return clockResult;
                // As above, storage happens only after CheckPanelClock returns null.
                panelCache?.StoreSignedLicense(productKey, response);
                return verified;
            }

            options.Logger?.Warning(StringCache.VerificationFailedPrefix() + failureReason + StringCache.VerificationFailedSuffix());
            WriteDiagnostic($"{StringCache.VerificationFailedLogPrefix()}{failureReason}{StringCache.VerificationFailedProductLabel()}{MaskProductKey(productKey)}{StringCache.VerificationFailedLogSuffix()}");

            var fallback = ReadPanelCache(productKey);
            if (fallback != null)
                return fallback;

            if (failureReason == StringCache.GetString0())
                return MachineUnrecognizedResult(productKey);

            var blocked = LicenseResult.Blocked(
                failureReason,
                failureReason == StringCache.AlternateDenialCode()
                    ? Localizer.Translate(StringCache.AlternateDenialKey(), StringCache.AlternateDenialText())
                    : Localizer.Translate(StringCache.DenialKey(), StringCache.DenialText()),
                null);
            blocked.IsFromStaleCache = response.IsFromStaleCache;
            return blocked;
        }
        catch (Exception ex)
        {
            // Errors go to this product's logger. After that, the outcome is again a cached
            // verdict or a NetworkError, never a thrown exception.
            options.Logger?.Error(StringCache.CheckErrorPrefix() + ex.Message);
            CacheEmptyFeatures(productKey);
            var cachedOnError = ReadPanelCache(productKey);
            if (cachedOnError != null)
                return cachedOnError;
            return LicenseResult.NetworkError(ex.Message);
        }
    }
}
