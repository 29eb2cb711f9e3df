/*
 * Background workers for the license client, each a small class whose fields are set before its
 * async method runs. RefreshWorker and LaunchJob wait through retryDelays and then refreshPeriod
 * between attempts, stopping on cancellation or when their key leaves optionsCache, while
 * KeyRefresher polls once a second for up to two minutes until clockGuard reports its pipe
 * available. Their results reach shared state through UpdateSession, StoreVerdict and
 * latestResult, and reach subscribers through RaiseEventSafely. Each of those three workers
 * removes its key from inFlightKeys or scheduledRefreshKeys in a finally block, however it ends.
 * The remaining classes send a batch of requests, start initialization, or run an update check.
 */
using App.Strings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.SDK;

public static partial class IxveLorLicense
{
    private sealed partial class RefreshWorker
    {
        /// <summary>
        /// Retries session acquisition for refreshKey until one succeeds, a denial code arrives, or
        /// the cached session is gone or no longer sticky.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                var stepIndex = 0;
                while (!cancellation.IsCancellationRequested)
                {
                    // With three retryDelays, the first three waits use them in order and every
                    // later wait uses refreshPeriod, since stepIndex stops growing once it reaches
                    // the array length.
                    var delay = stepIndex >= retryDelays.Length ? refreshPeriod : retryDelays[stepIndex++];
                    await Task.Delay(delay, cancellation).ConfigureAwait(false);
                    if (!optionsCache.ContainsKey(refreshKey)) return;
                    var cachedEntry = FindSession(refreshKey);
                    if (cachedEntry == null || !cachedEntry.IsSticky()) return;
                    // Without clockGuard there is nothing to send through, so the loop only keeps
                    // waiting until cancellation or a session check ends it.
                    if (clockGuard == null) continue;

                    global::Licensing.LicenseResponse response;
                    try
                    {
                        // If no path is cached for the key, TryGetValue leaves sessionKey at its
                        // default and the request is still sent.
                        pathCache.TryGetValue(refreshKey, out var sessionKey);
                        var request = new global::Licensing.LicenseRequest
                        {
                            RequestType = global::Licensing.MemberVisibility.Archive,
                            ProductKey = refreshKey,
                            PluginInstanceId = sessionKey,
                            ClientInfo = productKey ?? Environment.MachineName,
                            HostApplicationName = GetCurrentProcessName(),
                            HostProcessId = Process.GetCurrentProcess().Id
                        };
                        response = await clockGuard.SendAsync(request, cancellation).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A failed send is logged and retried after the next delay instead of
                        // ending the worker.
                        WriteDiagnostic(StringCache.GetString748() + ex.Message);
                        continue;
                    }

                    if (!response.Success)
                    {
                        // Error codes that IsDenialCode rejects are treated as transient and
                        // retried; a denial clears the session by passing null to UpdateSession
                        // and ends the worker.
                        if (!IsDenialCode(response.ErrorCode)) continue;
                        UpdateSession(refreshKey, cachedEntry, null, out _);
                        WriteDiagnostic(StringCache.GetString749() + response.ErrorCode);
                        return;
                    }

                    // A non-positive heartbeat interval falls back to 60 seconds, so 0 gives a
                    // next-heartbeat time 60 seconds from now, stored as ticks.
                    var interval = response.HeartbeatIntervalSeconds > 0 ? response.HeartbeatIntervalSeconds : 60;
                    var entry = new CacheEntry(response.SessionToken,
                        response.SessionExpiresAt,
                        interval,
                        DateTime.UtcNow.AddSeconds(interval).Ticks);
                    // UpdateSession is given the entry read before the send; if it returns false
                    // the worker quits without setting lastSessionToken, starting the heartbeat
                    // timer or raising the event.
                    if (!UpdateSession(refreshKey, cachedEntry, entry, out _)) return;
                    lastSessionToken = refreshKey;
                    EnsureHeartbeatTimer();
                    WriteDiagnostic($"{StringCache.GetString750()}{response.SessionId}{StringCache.GetString751()}{response.SessionExpiresAt}");
                    // Null response fields are replaced so the event args always carry values: an
                    // empty Guid, a cached string, and an expiry one hour from now.
                    RaiseEventSafely(sessionAcquiredHandler, new SessionAcquiredEventArgs(refreshKey,
                        response.SessionId ?? Guid.Empty,
                        response.SessionToken ?? StringCache.GetString22(),
                        response.SessionExpiresAt ?? DateTime.UtcNow.AddHours(1)),
                        StringCache.GetString752());
                    return;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                WriteDiagnostic(StringCache.GetString753() + ex.Message);
            }
            finally
            {
                // Runs after success, return, cancellation and failure alike.
                inFlightKeys.TryRemove(refreshKey, out _);
            }
        }
    }

    private sealed class RequestBatchSubmitter
    {
        public List<global::Licensing.LicenseRequest> Requests;
        public global::Licensing.PipeRequestClient Client;

        /// <summary>
        /// Sends the requests in list order, one at a time and without cancellation; a failure is
        /// logged with the request type and exception type and does not stop the rest.
        /// </summary>
        internal async Task SubmitAllAsync()
        {
            foreach (var request in Requests)
            {
                try
                {
                    await Client.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    WriteDiagnostic($"{StringCache.GetString754()}{request.RequestType}{StringCache.GetString755()}{ex.GetType().Name}{StringCache.GetString12()}{ex.Message}");
                }
            }
        }
    }

    private sealed class KeyRefresher
    {
        public string ProductKey;

        internal async Task RefreshAsync2()
        {
            try
            {
                // 120_000 ms is a two-minute window, which at one check per second allows about
                // 120 polls.
                var deadline = DateTime.UtcNow.AddMilliseconds(120_000);
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    // A null clockGuard counts the same as an unavailable pipe.
                    if (clockGuard?.IsPipeAvailable() != true) continue;
                    var result = await CheckLicenseAsync(ProductKey, default).ConfigureAwait(false);
                    scheduledRefreshKeys.TryRemove(ProductKey, out _);
                    StoreVerdict(ProductKey, result);
                    // latestResult follows only the key in currentOptions; other keys update just
                    // the stored verdict.
                    if (string.Equals(currentOptions?.ProductKey, ProductKey, StringComparison.Ordinal))
                        latestResult = result;
                    WriteDiagnostic($"{StringCache.GetString756()}{result.IsValid}{StringCache.GetStatusSeparator()}{result.Status}");
                    // A definitive denial is stored but raises no refreshed event.
                    if (!IsDefinitiveDenial(result))
                        RaiseEventSafely(licenseRefreshedHandler, new LicenseRefreshedEventArgs(ProductKey, result), StringCache.GetLicenseRefreshedEventName());
                    return;
                }
                // Reached only when the deadline passes without the pipe ever becoming available.
                WriteDiagnostic(StringCache.GetString757());
            }
            catch (Exception ex)
            {
                WriteDiagnostic(StringCache.GetString758() + ex.Message);
            }
            finally
            {
                scheduledRefreshKeys.TryRemove(ProductKey, out _);
            }
        }
    }

    private sealed class LaunchJob
    {
        public CancellationToken Token;
        public string ProductKey;

        internal async Task RunAsync()
        {
            try
            {
                var stepIndex = 0;
                while (!Token.IsCancellationRequested)
                {
                    var delay = stepIndex >= retryDelays.Length ? refreshPeriod : retryDelays[stepIndex++];
                    await Task.Delay(delay, Token).ConfigureAwait(false);
                    if (!optionsCache.ContainsKey(ProductKey)) return;
                    // The previous verdict is read before the new check so AreEquivalent can
                    // compare the two; null stands for no earlier verdict, and the event fires
                    // only when they differ.
                    var hasCached = resultCache.TryGetValue(ProductKey, out var cached);
                    var result = await CheckLicenseAsync(ProductKey, default).ConfigureAwait(false);
                    StoreVerdict(ProductKey, result);
                    if (string.Equals(currentOptions?.ProductKey, ProductKey, StringComparison.Ordinal))
                        latestResult = result;
                    if (!AreEquivalent(hasCached ? cached : null, result))
                    {
                        WriteDiagnostic($"{StringCache.GetString759()}{result.IsValid}{StringCache.GetErrorCodeSeparator()}{result.ErrorCode}");
                        RaiseEventSafely(licenseRefreshedHandler, new LicenseRefreshedEventArgs(ProductKey, result), StringCache.GetLicenseRefreshedEventName());
                    }
                    // A result that is not a definitive denial ends the job, while denials keep it
                    // polling on the retry schedule.
                    if (!IsDefinitiveDenial(result)) return;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                WriteDiagnostic(StringCache.GetString760() + ex.Message);
            }
            finally
            {
                scheduledRefreshKeys.TryRemove(ProductKey, out _);
            }
        }
    }

    private sealed class InitializeRequest
    {
        public LicenseOptions Options;
        public Type LicenseType;

        /// <summary>
        /// Passes the stored options and type straight through to StartCacheInvalidationAsync.
        /// </summary>
        internal Task<LicenseResult> ExecuteAsync() => StartCacheInvalidationAsync(Options, LicenseType);
    }

    private sealed class InitRequest
    {
        public LicenseOptions Options;
        public global::Licensing.PipeRequestClient Client;

        internal async Task CheckUpdatesAsync()
        {
            try
            {
                // Logs a notice when an update exists, with an extra suffix when it is required;
                // any failure becomes a warning and is not passed on to the caller.
                var updates = await StartCheckForUpdates(Options, Client, CancellationToken.None).ConfigureAwait(false);
                if (updates.HasUpdate)
                    Options.Logger?.Info(StringCache.GetString761() + updates.AvailableVersion + (updates.IsRequired ? StringCache.GetString762() : string.Empty));
            }
            catch (Exception ex)
            {
                Options.Logger?.Warning(StringCache.GetString763() + ex.Message);
            }
        }
    }
}
