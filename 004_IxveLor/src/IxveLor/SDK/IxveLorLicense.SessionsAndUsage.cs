/*
 * Implements the asynchronous licensing calls: license checks, session start, update checks, usage
 * queries and reports, and the periodic heartbeat pass. Most calls build a
 * global::Licensing.LicenseRequest with a MemberVisibility request type and send it through
 * clockGuard. They turn a failed response or an exception into an error result or a neutral value
 * rather than throwing. License results are kept in latestResult and in a per-product-key store
 * (StoreVerdict/GetStoredResult), and the rate-limit and session-start paths read that store back.
 * Session state written by StartSessionAsync is later read by ChunkHeartbeatAsync through
 * retryStates, and StartSessionAsync uses pathCache for a prior session id.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using IxveLor.Contracts.Licensing;
using Licensing;

namespace IxveLor.SDK
{
    public static partial class IxveLorLicense
    {
        /// <summary>
        /// Refreshes the license for the configured product, gated by the record-write rate limit
        /// shared with GetResultAsync.
        /// </summary>
        public static async Task<LicenseResult> CheckAsync(CancellationToken cancellationToken = default)
        {
            // When throttled, the last known result is preferred over an error, so callers polling
            // quickly keep seeing the previous verdict.
            if (!RateLimits.TryAcquireRecordWrite())
            {
                TimeSpan? retryAfter = RateLimits.GetRecordWriteRetryAfter();
                // The retry delay in seconds is formatted with a cached format string; a null
                // delay leaves only the prefix and suffix.
                WriteDiagnostic(LicenseErrorCatalog.CheckRateLimitedLogPrefix
                    + retryAfter?.TotalSeconds.ToString(StringCache.GetString156())
                    + LicenseErrorCatalog.RateLimitedLogSuffix);
                if (latestResult != null) return latestResult;
                return LicenseResult.Unavailable(
                    LicenseErrorCodes.RateLimited,
                    Localizer.Translate(
                        LicenseErrorCatalog.RateLimitedTitle,
                        LicenseErrorCatalog.RateLimitedMessage),
                    null);
            }

            // latestResult is overwritten before storing, so it reflects this check even when no
            // product key is configured and nothing is stored.
            latestResult = await CheckLicenseAsync(cancellationToken).ConfigureAwait(false);
            if (currentOptions?.ProductKey != null)
                StoreVerdict(currentOptions.ProductKey, latestResult);
            return latestResult;
        }

        /// <summary>
        /// Per-product variant of CheckAsync: it uses the same rate limit but falls back to this
        /// key's stored verdict, not latestResult, and always stores the new verdict.
        /// </summary>
        public static async Task<LicenseResult> GetResultAsync(string productKey, CancellationToken cancellationToken = default)
        {
            if (!RateLimits.TryAcquireRecordWrite())
            {
                var stored = GetStoredResult(productKey);
                if (stored != null) return stored;
                RateLimits.GetRecordWriteRetryAfter();
                return LicenseResult.Unavailable(
                    LicenseErrorCodes.RateLimited,
                    Localizer.Translate(
                        LicenseErrorCatalog.RateLimitedTitle,
                        LicenseErrorCatalog.RateLimitedMessage),
                    null);
            }

            var r = await CheckLicenseAsync(productKey, cancellationToken).ConfigureAwait(false);
            StoreVerdict(productKey, r);
            return r;
        }
        /// <summary>
        /// The CheckAsync result is discarded; it runs only so the stored state is refreshed before
        /// HasFeature answers synchronously.
        /// </summary>
        public static async Task<bool> HasFeatureAsync(string featureName, CancellationToken cancellationToken = default)
        {
            await CheckAsync(cancellationToken).ConfigureAwait(false);
            return HasFeature(featureName);
        }

        /// <summary>
        /// Starts a server session for a Cloud-mode product. The checks run in order: rate limit,
        /// initialization, a stored verdict with a known mode, Cloud mode, and then the request.
        /// </summary>
        public static async Task<SessionResult> StartSessionAsync(
            string? productKey,
            string? machineName = null,
            CancellationToken cancellationToken = default)
        {
            IxveLorLicense.WriteDiagnostic("[SDK] StartSession for: " + IxveLorLicense.MaskProductKey(productKey ?? string.Empty));

            // This uses the sync rate limit, separate from the record-write limit used by license
            // checks.
            if (!RateLimits.TryAcquireSync())
            {
                TimeSpan? retryAfter = RateLimits.GetSyncRetryAfter();
                WriteDiagnostic(LicenseErrorCatalog.SessionRateLimitedLogPrefix
                    + retryAfter?.TotalSeconds.ToString(StringCache.GetString156())
                    + LicenseErrorCatalog.RateLimitedLogSuffix);
                return SessionResult.Error(
                    LicenseErrorCodes.RateLimited,
                    Localizer.Translate(
                        LicenseErrorCatalog.SessionRateLimitedTitle,
                        LicenseErrorCatalog.SessionRateLimitedMessage));
            }

            // A null or empty key and a missing client give the same SdkNotInitialized error.
            if (string.IsNullOrEmpty(productKey) || clockGuard == null)
            {
                return SessionResult.Error(
                    LicenseErrorCodes.SdkNotInitialized,
                    Localizer.Translate(
                        LicenseErrorCatalog.SdkNotInitializedTitle,
                        LicenseErrorCatalog.SdkNotInitializedMessage));
            }

            // The session depends on a previously stored verdict, so CheckAsync or GetResultAsync
            // must have run for this key first; otherwise NotActivated is returned.
            var cached = GetStoredResult(productKey);
            if (cached == null || (int)cached.LicenseMode == (int)LicenseMode.Unknown)
            {
                return SessionResult.Error(
                    LicenseErrorCodes.NotActivated,
                    Localizer.Translate(
                        LicenseErrorCatalog.NotActivatedTitle,
                        LicenseErrorCatalog.NotActivatedMessage));
            }

            if (cached.LicenseMode != LicenseMode.Cloud)
            {
                return SessionResult.Error(
                    LicenseErrorCodes.OfflineRegistration,
                    Localizer.Translate(
                        LicenseErrorCatalog.OfflineRegistrationTitle,
                        LicenseErrorCatalog.OfflineRegistrationMessage));
            }

            try
            {
                // A missing entry leaves existingSessionId at its default, and that value is sent
                // as PluginInstanceId.
                pathCache.TryGetValue(productKey, out var existingSessionId);

                var startRequest = new global::Licensing.LicenseRequest
                {
                    RequestType = MemberVisibility.Archive,
                    ProductKey = productKey,
                    PluginInstanceId = existingSessionId,
                    ClientInfo = machineName ?? System.Environment.MachineName,
                    HostApplicationName = GetCurrentProcessName(),
                    HostProcessId = Process.GetCurrentProcess().Id,
                };

                // Any exception thrown here or below is caught at the end and treated as
                // retryable.
                var response = await clockGuard.SendAsync(startRequest, cancellationToken).ConfigureAwait(false);
                if (!response.Success)
                {
                    IxveLorLicense.WriteDiagnostic("[SDK] StartSession failed: " + response.ErrorCode);
                    // An empty server code is replaced by a cached fallback code, so the result
                    // always carries a code.
                    var mappedCode = FirstNonEmpty(response.ErrorCode, StringCache.GetString303());
                    var message = Localizer.TranslateCode(
                        mappedCode,
                        FirstNonEmpty(
                            response.ErrorMessage,
                            Localizer.Translate(
                                LicenseErrorCatalog.SessionStartFailedTitle,
                                LicenseErrorCatalog.SessionStartFailedMessage)));
                    // Failures that are not denials are treated as transient: the key is
                    // registered through EnsureSession and QueueRelease, and the caller sees
                    // IsRetrying = true. Denials end with a plain error.
                    if (!IsDenialCode(response.ErrorCode))
                    {
                        EnsureSession(productKey);
                        QueueRelease(productKey, machineName);
                        return new SessionResult
                        {
                            IsSuccess = false,
                            ErrorCode = mappedCode,
                            ErrorMessage = message,
                            IsRetrying = true,
                        };
                    }

                    return SessionResult.Error(mappedCode, message);
                }

                // A zero or negative interval from the server falls back to 60 seconds; for
                // example, 0 gives an entry whose next due time is now + 60 s in ticks.
                var heartbeatSeconds = response.HeartbeatIntervalSeconds > 0 ? response.HeartbeatIntervalSeconds : 60;
                UpdateSession(
                    productKey,
                    null,
                    new CacheEntry(response.SessionToken, response.SessionExpiresAt, heartbeatSeconds, DateTime.UtcNow.AddSeconds(heartbeatSeconds).Ticks),
                    out _);
                lastSessionToken = productKey;
                // The heartbeat timer is ensured only after the session entry is stored, so the
                // first pass can find it.
                EnsureHeartbeatTimer();
                IxveLorLicense.WriteDiagnostic("[SDK] Session started, sessionId: " + response.SessionId + ", serverTime: " + response.SessionExpiresAt);
                // Missing response fields are filled with Guid.Empty, an empty token, and an
                // expiry one hour from now.
                return SessionResult.Success(response.SessionId ?? Guid.Empty, response.SessionToken ?? "", response.SessionExpiresAt ?? DateTime.UtcNow.AddHours(1));
            }
            catch (Exception ex)
            {
                IxveLorLicense.WriteDiagnostic("[SDK] StartSession exception: " + ex.Message);
                // Same retry registration as the non-denial failure path, but the code is
                // StartSessionFailed and the message is the exception text.
                EnsureSession(productKey);
                QueueRelease(productKey, machineName);
                return new SessionResult
                {
                    IsSuccess = false,
                    ErrorCode = LicenseErrorCodes.StartSessionFailed,
                    ErrorMessage = ex.Message,
                    IsRetrying = true,
                };
            }
        }
        /// <summary>
        /// Uses the current options and client, so it returns NoUpdate until both are set.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            return await StartCheckForUpdates(currentOptions, clockGuard, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Never throws and never reports a required update: a null input, a failed response or any
        /// exception all become NoUpdate, and failures are logged only through the options' logger.
        /// </summary>
        internal static async Task<UpdateCheckResult> StartCheckForUpdates(
            LicenseOptions? options,
            PipeRequestClient? client,
            CancellationToken cancellationToken = default)
        {
            try
            {
                if (options == null || client == null)
                    return UpdateCheckResult.NoUpdate();

                var sdkApiRequest = new global::Licensing.LicenseRequest
                {
                    RequestType = MemberVisibility.Share,
                    ProductKey = options.ProductKey,
                    PluginVersion = options.PluginVersion
                };

                var response = await client.SendAsync(sdkApiRequest, cancellationToken).ConfigureAwait(false);

                if (!response.Success)
                {
                    options.Logger?.Warning(LicenseErrorCatalog.UpdateCheckFailedPrefix + response.ErrorCode + ": " + response.ErrorMessage);
                    return UpdateCheckResult.NoUpdate();
                }

                // Completeness is parsed from the wire value and attached to both outcomes.
                var completeness =
                    UpdateCheckCompletenesses.FromWire(response.Completeness);

                if (response.HasUpdate)
                {
                    // A missing version string is replaced by a catalog fallback so Available
                    // always has a version.
                    return UpdateCheckResult.Available(
                        response.AvailableVersion ?? LicenseErrorCatalog.UpdateAvailableFallbackVersion,
                        response.PublishedAt,
                        response.Changelog,
                        isRequired: false,
                        completeness: completeness);
                }

                return UpdateCheckResult.NoUpdate(completeness);
            }
            catch (Exception ex)
            {
                options?.Logger?.Warning(LicenseErrorCatalog.UpdateCheckFailedPrefix + ex.Message);
                return UpdateCheckResult.NoUpdate();
            }
        }

        /// <summary>
        /// Returns 0 for missing arguments, an uninitialized client, a failed response, a null
        /// count or an exception, so 0 can't tell "no usage" apart from "query failed".
        /// </summary>
        public static async Task<int> GetCurrentUsageAsync(
            string? featureName,
            string? limitCode,
            string? productKey,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(featureName) || string.IsNullOrEmpty(limitCode))
                return 0;

            if (string.IsNullOrEmpty(productKey) || clockGuard == null)
                return 0;

            try
            {
                var usageRequest = new global::Licensing.LicenseRequest
                {
                    RequestType = MemberVisibility.Unpublish,
                    ProductKey = productKey,
                    FeatureName = featureName,
                    LimitCode = limitCode,
                };

                var response = await clockGuard
                    .SendAsync(usageRequest, cancellationToken)
                    .ConfigureAwait(false);

                if (!response.Success)
                {
                    IxveLorLicense.WriteDiagnostic(LicenseErrorCatalog.UsageQueryFailedPrefix + response.ErrorCode);
                    return 0;
                }

                return response.CurrentUsage ?? 0;
            }
            catch (Exception ex)
            {
                IxveLorLicense.WriteDiagnostic(LicenseErrorCatalog.UsageQueryExceptionMessage + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Reports usageCount for one feature limit and returns the server's current, limit and
        /// remaining figures.
        /// </summary>
        public static async Task<UsageResult> ReportUsageAsync(
            string? featureName,
            string? limitCode,
            string? productKey,
            int usageCount,
            CancellationToken cancellationToken = default)
        {
            // A missing feature or limit code is rejected before any request; the code is
            // InvalidUsageRequest, though the message text comes from the session-not-ready
            // catalog entries.
            if (string.IsNullOrEmpty(featureName) || string.IsNullOrEmpty(limitCode))
            {
                return UsageResult.Error(
                    LicenseErrorCodes.InvalidUsageRequest,
                    Localizer.Translate(
                        LicenseErrorCatalog.SdkSessionNotReadyTitle,
                        LicenseErrorCatalog.SdkSessionNotReadyMessage));
            }

            if (string.IsNullOrEmpty(productKey) || clockGuard == null)
            {
                return UsageResult.Error(
                    LicenseErrorCodes.SdkNotInitialized,
                    Localizer.Translate(
                        LicenseErrorCatalog.SdkNotInitializedTitle,
                        LicenseErrorCatalog.SdkNotInitializedMessage));
            }

            try
            {
                var usageRequest = new global::Licensing.LicenseRequest
                {
                    RequestType = MemberVisibility.Publish,
                    ProductKey = productKey,
                    FeatureName = featureName,
                    LimitCode = limitCode,
                    UsageCount = usageCount,
                };

                var response = await clockGuard
                    .SendAsync(usageRequest, cancellationToken)
                    .ConfigureAwait(false);

                if (!response.Success)
                {
                    IxveLorLicense.WriteDiagnostic(LicenseErrorCatalog.UsageReportFailedPrefix + response.ErrorCode);
                    // Quota overrun is returned as Exceeded with the server figures (current usage
                    // defaults to 0) instead of as an error.
                    if (response.ErrorCode == LicenseErrorCodes.UsageQuotaExceeded)
                        return UsageResult.Exceeded(
                            response.CurrentUsage ?? 0,
                            response.UsageLimit,
                            response.UsageRemaining,
                            response.ErrorMessage);

                    // Other failures use the same fallback code and message mapping as
                    // StartSessionAsync.
                    var mappedCode = FirstNonEmpty(response.ErrorCode, StringCache.GetString303());
                    var message = Localizer.TranslateCode(
                        mappedCode,
                        FirstNonEmpty(
                            response.ErrorMessage,
                            Localizer.Translate(
                                LicenseErrorCatalog.UsageReportFailedTitle,
                                LicenseErrorCatalog.UsageReportFailedMessage)));
                    return UsageResult.Error(mappedCode, message);
                }

                return UsageResult.Ok(
                    response.CurrentUsage ?? 0,
                    response.UsageLimit,
                    response.UsageRemaining);
            }
            catch (Exception ex)
            {
                IxveLorLicense.WriteDiagnostic(LicenseErrorCatalog.UsageReportExceptionMessage + ex.Message);
                // Exceptions are reported with the StartSessionFailed code and the exception
                // message.
                return UsageResult.Error(LicenseErrorCodes.StartSessionFailed, ex.Message);
            }
        }
        /// <summary>
        /// Runs one heartbeat pass over retryStates. It sends a heartbeat for each entry that isn't
        /// sticky and is due, judged by the tick value stored in its version field.
        /// </summary>
        private static async Task ChunkHeartbeatAsync()
        {
            // sessionAcquireCount acts as a 0/1 flag: if a pass is already running, this call logs
            // and returns without sending anything.
            if (Interlocked.CompareExchange(ref sessionAcquireCount, 1, 0) != 0)
            {
                WriteDiagnostic(LicenseErrorCatalog.HeartbeatAlreadyRunningMessage);
                return;
            }

            try
            {
                try
                {
                    foreach (var tracked in retryStates)
                    {
                        var trackedState = tracked.Value;
                        // version holds the next due time in UTC ticks; an entry set to now + 60 s
                        // is skipped until those 60 s have passed.
                        if (trackedState.IsSticky() || Interlocked.Read(ref trackedState.version) > DateTime.UtcNow.Ticks) continue;
                        // The next due time is advanced before sending, so a failed or slow
                        // heartbeat still waits a full interval before the next attempt for this
                        // entry.
                        Interlocked.Exchange(ref trackedState.version, DateTime.UtcNow.AddSeconds(trackedState.IntervalSeconds()).Ticks);
                        // Each send gets its own timeout of retryTimeout, so one slow entry can't
                        // stall the rest of the pass indefinitely.
                        using var verificationCancellation = new CancellationTokenSource(retryTimeout);
                        try
                        {
                            await StartSendHeartbeat(tracked.Key, true, verificationCancellation.Token).ConfigureAwait(false);
                        }
                        catch (Exception verificationException)
                        {
                            // Per-entry failures are logged with the masked key and the pass goes
                            // on to the remaining entries.
                            WriteDiagnostic(LicenseErrorCatalog.HeartbeatFailedPrefix + MaskProductKey(tracked.Key)
                                + " " + verificationException.GetType().Name + ": " + verificationException.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catches failures outside the per-entry handler, such as during
                    // enumeration, and ends the pass for this run.
                    WriteDiagnostic(LicenseErrorCatalog.HeartbeatBatchFailedPrefix + ex.GetType().Name + ": " + ex.Message);
                }
            }
            finally
            {
                // The flag is cleared in finally, so a failed pass doesn't block later passes.
                Interlocked.Exchange(ref sessionAcquireCount, 0);
            }
        }
    }
}
