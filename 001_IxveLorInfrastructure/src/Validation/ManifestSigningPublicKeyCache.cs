/*
 * Downloads an RSA public key in PEM form from a key service and checks that it imports. It
 * computes the key's SHA-256 thumbprint, which must match both any thumbprint the service reports
 * and one entry in a pinned list. Only then is the key cached and turned into
 * ManifestSignatureValidator instances. GetValidatorAsync reads the volatile cache without locking
 * and otherwise fetches under a one-slot semaphore, so concurrent first callers share a single
 * fetch. Invalidate clears the cache so the next call refetches. Requests go through a
 * three-attempt retry loop, and every refusal surfaces as ManifestKeyUnavailableException with a
 * failure category.
 */
#nullable enable
using System.Net;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Network;
using IxveLor.Infrastructure.Updates;
using IxveLor.Platform.Security;

namespace IxveLor.Infrastructure.Validation
{
    public sealed class ManifestSigningPublicKeyCache : IDisposable
    {
        /// <summary>
        /// Default pin list, used when the constructor receives no trustedThumbprints; entries are
        /// compared case-insensitively with ComputeThumbprint output.
        /// </summary>
        public static readonly string[] TrustedManifestThumbprints =
        [
            "<manifest-signing-thumbprint-1>",
            "<manifest-signing-thumbprint-2>",
            "<manifest-signing-thumbprint-3>",
            "<manifest-signing-thumbprint-4>"
        ];

        /// <summary>
        /// A Retry-After hint is honoured only when strictly below this: 5 s is waited as given,
        /// while 15 s or 30 s falls back to RetryBackoff.Delay(attempt).
        /// </summary>
        private static readonly TimeSpan RetryAfterCap = TimeSpan.FromSeconds(15);

        private readonly string _baseUrl;
        private readonly ILogger _logger;
        private readonly HttpClient _httpClient;
        private readonly IReadOnlyList<string> _trustedThumbprints;
        /// <summary>
        /// Together with the volatile _cached field, this forms a double-checked lock: a lock-free
        /// read first, then a second check while holding the gate.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private volatile KeyResult? _cached;
        private bool _disposed;
        /// <summary>
        /// Fixed at construction from whether the base URL is loopback; it alone lets
        /// FetchAndPinAsync accept a non-https base URL.
        /// </summary>
        private readonly bool _tlsBypassed;

        public ManifestSigningPublicKeyCache(string baseUrl, ILogger? logger = null, ApiClientConfiguration? apiConfig = null)
            : this(baseUrl, logger, apiConfig, null)
        {
        }

        /// <summary>
        /// A supplied handler replaces the default one entirely, so the certificate callback below
        /// is not installed on it. HttpClient built this way owns the handler and disposes it along
        /// with itself.
        /// </summary>
        public ManifestSigningPublicKeyCache(string baseUrl, ILogger? logger, ApiClientConfiguration? apiConfig, HttpMessageHandler? httpMessageHandler, IReadOnlyList<string>? trustedThumbprints = null)
        {
            ArgumentNullException.ThrowIfNull(baseUrl);
            _trustedThumbprints = trustedThumbprints ?? TrustedManifestThumbprints;
            _baseUrl = baseUrl.TrimEnd('/');
            _logger = logger ?? LoggerFactory.Default.CreateLogger(nameof(ManifestSigningPublicKeyCache));

            _tlsBypassed = IsLoopbackEndpoint(_baseUrl);
            // apiConfig is read only for this warning; whether the https rule is relaxed depends
            // on loopback alone.
            if (apiConfig is not null && apiConfig.IgnoreSslErrors && !IsTlsValidationBypassed)
            {
                _logger.Warning("Manifest client ignores SslErrors was requested but the endpoint is not a loopback listener (" + _baseUrl + "); the bypass is not honoured off-loopback.");
            }

            HttpMessageHandler httpClientHandler;
            if (httpMessageHandler is not null)
            {
                httpClientHandler = httpMessageHandler;
            }
            else
            {
                HttpClientHandler defaultHandler = ClientProxy.CreateHandler();
                // The accept decision is delegated to UrlSafety with the request and policy
                // errors; the certificate and chain arguments are not passed on.
                defaultHandler.ServerCertificateCustomValidationCallback = (request, certificate, chain, sslPolicyErrors) => UrlSafety.AcceptsCertificate(request, sslPolicyErrors);
                if (IsTlsValidationBypassed)
                {
                    _logger.Debug("Manifest signing key requests go to a loopback listener: " + _baseUrl);
                }

                httpClientHandler = defaultHandler;
            }

            _httpClient = new HttpClient(httpClientHandler)
            {
                Timeout = TimeSpan.FromSeconds(10.0)
            };
        }

        public bool IsTlsValidationBypassed => _tlsBypassed;

        public static bool IsLoopbackEndpoint(string url) => UrlSafety.IsLocalhostUrl(url);

        /// <summary>
        /// An empty list throws instead of meaning "pin nothing", so a build without pins accepts
        /// no fetched key. Ordinal case-insensitive matching lets an uppercase pin match the
        /// lowercase computed thumbprint.
        /// </summary>
        public static void EnsurePinned(string actualThumbprint, int keyVersion, IReadOnlyList<string> trustedThumbprints)
        {
            if (trustedThumbprints.Count == 0)
            {
                throw new ManifestKeyUnavailableException(ManifestKeyFailure.NotUsable, "No signing key is pinned into this build; its signatures are checksum-verified only, and this key could not be.");
            }

            string[] array = trustedThumbprints.ToArray();
            for (int index = 0; index < array.Length; index++)
            {
                string thumbprint = array[index];
                if (string.Equals(thumbprint, actualThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            throw new ManifestKeyUnavailableException(ManifestKeyFailure.NotUsable, $"Manifest signing key {actualThumbprint} (v{keyVersion}) is not one of the thumbprints pinned in this build.");
        }

        /// <summary>
        /// Hashes the PEM text as UTF-8 rather than the decoded key bytes, so changes to line
        /// endings or whitespace change the thumbprint of the same key. The result is 64 lowercase
        /// hex characters.
        /// </summary>
        public static string ComputeThumbprint(string publicKeyPem)
        {
            ArgumentNullException.ThrowIfNull(publicKeyPem);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(publicKeyPem))).ToLowerInvariant();
        }

        /// <summary>
        /// The fast path never touches the gate. Callers queued behind a fetch hit the second null
        /// check and reuse its result. A failed fetch leaves _cached null, so the next call tries
        /// again. Each call builds a fresh validator from the cached PEM and version.
        /// </summary>
        public async Task<ManifestSignatureValidator> GetValidatorAsync(CancellationToken ct = default(CancellationToken))
        {
            ThrowIfDisposed();
            KeyResult? current = _cached;
            if (current != null)
            {
                return new ManifestSignatureValidator(current.PublicKeyPem, current.KeyVersion);
            }

            await _gate.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                if (_cached == null)
                {
                    // _cached is assigned only after FetchAndPinAsync has passed every check; a
                    // thrown exception skips the assignment, and finally still releases the gate.
                    _cached = await FetchAndPinAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                    _logger.Info($"Manifest signing public key cached: version {_cached.KeyVersion}, thumbprint {_cached.Thumbprint}");
                }

                return new ManifestSignatureValidator(_cached.PublicKeyPem, _cached.KeyVersion);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Takes no lock, so a fetch already under way still stores its result after this call
        /// returns.
        /// </summary>
        public void Invalidate()
        {
            _cached = null;
            _logger.Debug("Cached manifest signing public key invalidated; next get will refetch.");
        }

        /// <summary>
        /// Any status other than 429 or 503 is returned immediately, including other error codes.
        /// After the third attempt, a 429 or 503 response is returned as is. If the last attempt
        /// threw a transient exception, that exception is rethrown.
        /// </summary>
        private async Task<HttpResponseMessage> SendKeyRequestAsync(string url, CancellationToken cancellationToken)
        {
            const int maxAttempts = 3;
            HttpResponseMessage? lastResponse = null;
            Exception? lastException = null;
            TimeSpan? retryAfter;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Releases the previous throttled response before retrying, so only the response
                // finally returned is left for the caller.
                lastResponse?.Dispose();
                lastResponse = null;
                try
                {
                    lastResponse = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

                    if (lastResponse.StatusCode != HttpStatusCode.TooManyRequests &&
                        lastResponse.StatusCode != HttpStatusCode.ServiceUnavailable)
                    {
                        return lastResponse;
                    }
                }
                catch (Exception exception)
                {
                    // Retrying stops at once for non-transient exceptions and for anything thrown
                    // after the caller's token is cancelled.
                    if (!IsTransient(exception, cancellationToken))
                    {
                        throw;
                    }

                    lastException = exception;
                }

                if (attempt == maxAttempts)
                {
                    break;
                }

                // An attempt that threw has no response to read, so its delay comes from the
                // backoff schedule.
                retryAfter = lastResponse == null ? null : ReadRetryAfter(lastResponse);
                TimeSpan delay = retryAfter.HasValue && retryAfter.Value < RetryAfterCap ? retryAfter.Value : RetryBackoff.Delay(attempt);
                await Task.Delay(delay, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            if (lastResponse != null)
            {
                return lastResponse;
            }

            throw lastException ?? new HttpRequestException($"Request to {url} failed without a response.");
        }

        /// <summary>
        /// The delta form wins when positive, and the date form is used only when it lies in the
        /// future relative to UTC now. A zero, past or absent hint gives null, and the caller then
        /// backs off normally.
        /// </summary>
        private static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
        {
            System.Net.Http.Headers.RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
            if (retryAfter is null)
            {
                return null;
            }

            if (retryAfter.Delta is { } delta && delta > TimeSpan.Zero)
            {
                return delta;
            }

            if (retryAfter.Date is { } date)
            {
                TimeSpan untilDate = date - DateTimeOffset.UtcNow;
                if (untilDate > TimeSpan.Zero)
                {
                    return untilDate;
                }
            }

            return null;
        }

        /// <summary>
        /// HttpClient's own 10-second timeout raises TaskCanceledException while the caller's token
        /// is still uncancelled, so a timeout is retried but a caller cancellation is not.
        /// </summary>
        private static bool IsTransient(Exception exception, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            return exception is HttpRequestException or TaskCanceledException or OperationCanceledException;
        }

        /// <summary>
        /// Checks run in order: https unless loopback, JSON parse, non-blank PEM, RSA import,
        /// claimed-versus-computed thumbprint, then pin membership. The first failure throws with
        /// its category, and nothing is returned unless all checks pass.
        /// </summary>
        private async Task<KeyResult> FetchAndPinAsync(CancellationToken ct)
        {
            if (!_tlsBypassed && !_baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManifestKeyUnavailableException(
                    ManifestKeyFailure.LocalConfiguration,
                    $"Refusing to contact the signing-key service at {_baseUrl} over a channel that is not TLS.");
            }

            string publicKeyUrl = _baseUrl + "/api/manifest-signing/public-key";
            _logger.Debug("Fetching manifest signing public key from " + publicKeyUrl);
            // The status code is not inspected, so any body that came back, including one from a
            // final 429 or 503, goes to the JSON parse and the checks below.
            HttpResponseMessage response = await SendKeyRequestAsync(publicKeyUrl, ct).ConfigureAwait(continueOnCapturedContext: false);

            PublicKeyResponse? publicKeyResponse;
            try
            {
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                publicKeyResponse = System.Text.Json.JsonSerializer.Deserialize<PublicKeyResponse>(json, new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unwrapped instead of being reported as a Network
                // failure by the catch-all below.
                throw;
            }
            catch (System.Text.Json.JsonException exception)
            {
                // Malformed JSON is classed as NotOurResponse, whereas a failure to read the body
                // is classed as Network.
                throw new ManifestKeyUnavailableException(ManifestKeyFailure.NotOurResponse, "The signing key response is not the expected document: " + exception.Message, exception);
            }
            catch (Exception exception)
            {
                throw new ManifestKeyUnavailableException(ManifestKeyFailure.Network, "The signing key response could not be read: " + exception.Message, exception);
            }

            // A JSON null literal, a missing publicKeyPem and a whitespace-only publicKeyPem all
            // end here.
            if (publicKeyResponse == null || string.IsNullOrWhiteSpace(publicKeyResponse.PublicKeyPem))
            {
                throw new ManifestKeyUnavailableException(ManifestKeyFailure.NotUsable, "The API returned an empty manifest signing key.");
            }

            // Importing only proves that the PEM is a usable RSA key; the RSA object is disposed
            // straight away, and both caught exception types count as NotUsable.
            try
            {
                using System.Security.Cryptography.RSA rSA = System.Security.Cryptography.RSA.Create();
                rSA.ImportFromPem(publicKeyResponse.PublicKeyPem.AsSpan());
            }
            catch (Exception ex) when (ex is ArgumentException || ex is System.Security.Cryptography.CryptographicException)
            {
                throw new ManifestKeyUnavailableException(ManifestKeyFailure.NotUsable, "The API returned an unreadable manifest signing key: " + ex.Message, ex);
            }

            // The server's thumbprint field is optional; when it is present, a mismatch is classed
            // as NotOurResponse before pinning is ever checked.
            string actualThumbprint = ComputeThumbprint(publicKeyResponse.PublicKeyPem);
            if (!string.IsNullOrWhiteSpace(publicKeyResponse.Thumbprint) &&
                !string.Equals(publicKeyResponse.Thumbprint, actualThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManifestKeyUnavailableException(
                    ManifestKeyFailure.NotOurResponse,
                    $"The signing-key service answered with thumbprint {publicKeyResponse.Thumbprint}, which does not match the key document it sent ({actualThumbprint}).");
            }

            // Trust rests on the locally computed thumbprint; the response's version is only
            // carried into messages and the validator.
            EnsurePinned(actualThumbprint, publicKeyResponse.Version, _trustedThumbprints);

            return new KeyResult(publicKeyResponse.Version, publicKeyResponse.PublicKeyPem, actualThumbprint);
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        /// <summary>
        /// Repeated calls do nothing, and disposing the client also disposes its handler.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _httpClient.Dispose();
                _gate.Dispose();
                _disposed = true;
            }
        }

        /// <summary>
        /// Swapped into _cached as one immutable object, so readers always get a version, PEM and
        /// thumbprint from the same fetch.
        /// </summary>
        private sealed record KeyResult(int KeyVersion, string PublicKeyPem, string Thumbprint);

        /// <summary>
        /// Binds the key service's JSON by these names, in any casing because of the
        /// case-insensitive option; a missing version deserializes to 0.
        /// </summary>
        private sealed class PublicKeyResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("version")]
            public int Version { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("publicKeyPem")]
            public string? PublicKeyPem { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("thumbprint")]
            public string? Thumbprint { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("isValid")]
            public bool IsValid { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("isCurrent")]
            public bool IsCurrent { get; set; }
        }
    }
}
