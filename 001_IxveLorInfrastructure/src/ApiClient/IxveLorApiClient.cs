using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Network;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// The one HTTP client of the panel: every typed client (Agreements, Team, Reviews, ...) calls the
/// server through it. It holds the session tokens, renews an expired access token once with the
/// refresh token, reads RFC 7807 error bodies into <see cref="ApiResponse{T}"/> and reports each
/// outcome to <see cref="ConnectivityMonitor"/>. It never throws for a failed call: transport
/// failures come back with status 0 and a <see cref="TransportFailure"/> code.
/// </summary>
public class IxveLorApiClient : IDisposable
{
    /// <summary>Renews the access token; body <see cref="LiveRefreshBody"/>.</summary>
    public const string RefreshPath = "/api/auth/refresh";

    public const string HealthPath = "/health";

    private const string SignedDenialField = "signedDenial";

    private readonly ApiClientConfiguration _config;
    private readonly HttpClient _http;
    private readonly string _expectedHost;
    private readonly ILogger _logger = LoggerFactory.Default.CreateLogger<IxveLorApiClient>();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly object _tokenLock = new();

    private string? _accessToken;
    private string? _refreshToken;
    private DateTime _accessExpiresAtUtc;

    public IxveLorApiClient(ApiClientConfiguration config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        var handler = ClientProxy.CreateHandler();
        handler.ServerCertificateCustomValidationCallback =
            (request, _, _, errors) => UrlSafety.AcceptsCertificate(request, errors);
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds > 0 ? config.TimeoutSeconds : 30)
        };
        _expectedHost = Uri.TryCreate(config.BaseUrl, UriKind.Absolute, out var baseUri) ? baseUri.Host : string.Empty;
    }

    /// <summary>
    /// Raised when the session cannot go on: the server refused the refresh token, or refused an
    /// access token that cannot be renewed. The tokens are dropped before it is raised.
    /// </summary>
    public event EventHandler<SessionExpiredEventArgs>? SessionExpired;

    /// <summary>Raised after the access token was renewed with the refresh token.</summary>
    public event EventHandler<TokensRefreshedEventArgs>? TokensRefreshed;

    public string BaseUrl => _config.BaseUrl;

    /// <summary>An access token is held and has not expired.</summary>
    public bool IsAuthenticated
    {
        get { lock (_tokenLock) return !string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _accessExpiresAtUtc; }
    }

    public bool HasRefreshToken
    {
        get { lock (_tokenLock) return !string.IsNullOrEmpty(_refreshToken); }
    }

    public string GetRefreshToken()
    {
        lock (_tokenLock) return _refreshToken ?? string.Empty;
    }

    /// <summary>Replaces the access token only (e.g. after an account switch); the refresh token stays.</summary>
    public void SetAccessToken(string token, DateTime expiresAtUtc)
    {
        lock (_tokenLock)
        {
            _accessToken = token;
            _accessExpiresAtUtc = expiresAtUtc;
        }
    }

    public void SetTokens(string accessToken, string refreshToken, DateTime expiresAtUtc)
    {
        lock (_tokenLock)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _accessExpiresAtUtc = expiresAtUtc;
        }
    }

    public void ClearTokens()
    {
        lock (_tokenLock)
        {
            _accessToken = null;
            _refreshToken = null;
            _accessExpiresAtUtc = default;
        }
    }

    // ------------------------------------------------------------------
    // Verbs
    // ------------------------------------------------------------------

    public Task<ApiResponse<T>> GetAsync<T>(string path, CancellationToken ct = default)
        => SendAsync(HttpMethod.Get, path, null, ReadJson<T>, ct);

    public Task<ApiResponse<T>> PostAsync<T>(string path, object? body, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, path, JsonBody(body), ReadJson<T>, ct);

    public Task<ApiResponse<T>> PutAsync<T>(string path, object? body, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, path, JsonBody(body), ReadJson<T>, ct);

    public Task<ApiResponse<T>> DeleteAsync<T>(string path, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, path, null, ReadJson<T>, ct);

    public Task<ApiResponse<T>> DeleteAsync<T>(string path, object? body, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, path, JsonBody(body), ReadJson<T>, ct);

    /// <summary>GET of a raw body (exports, stored documents); Data is the bytes as sent.</summary>
    public Task<ApiResponse<byte[]>> GetBytesAsync(string path, CancellationToken ct = default)
        => SendAsync(HttpMethod.Get, path, null, static bytes => bytes, ct);

    /// <summary>POST of a multipart/form-data body, one part per entry.</summary>
    public Task<ApiResponse<T>> PostMultipartAsync<T>(string path, List<MultipartBytesPart> parts, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(parts);
        return SendAsync(HttpMethod.Post, path, () =>
        {
            var form = new MultipartFormDataContent();
            foreach (var part in parts)
            {
                var content = new ByteArrayContent(part.Bytes ?? Array.Empty<byte>());
                if (!string.IsNullOrEmpty(part.ContentType))
                    content.Headers.ContentType = MediaTypeHeaderValue.Parse(part.ContentType);
                if (string.IsNullOrEmpty(part.FileName)) form.Add(content, part.Name);
                else form.Add(content, part.Name, part.FileName);
            }
            return (form, null);
        }, ReadJson<T>, ct);
    }

    /// <summary>GET /health: the server's status and environment name.</summary>
    public Task<ApiResponse<ServerHealthWord>> GetHealthAsync(CancellationToken ct = default)
        => GetAsync<ServerHealthWord>(HealthPath, ct);

    /// <summary>
    /// The text to show for a refusal: the server's own message when it sent one, else the
    /// localized text of the code (key <c>Refusal_{code}</c>), else null so the caller shows its
    /// own fallback.
    /// </summary>
    public static string? RefusalText(string? code, string? serverMessage = null)
    {
        if (!string.IsNullOrWhiteSpace(serverMessage)) return serverMessage;
        if (string.IsNullOrWhiteSpace(code)) return null;
        var key = "Refusal_" + code;
        var text = LocalizationService.Instance[key];
        return string.IsNullOrWhiteSpace(text) || text == "[" + key + "]" ? null : text;
    }

    // ------------------------------------------------------------------
    // Pipeline
    // ------------------------------------------------------------------

    /// <summary>Builds the request content anew for each send (a renewed token resends it); the string is the JSON for the body log.</summary>
    private delegate (HttpContent? Content, string? Json) ContentFactory();

    private static ContentFactory? JsonBody(object? body)
    {
        if (body is null) return null;
        return () =>
        {
            var json = JsonSerializer.Serialize(body, body.GetType(), ApiClientJsonOptions.Default);
            return (new StringContent(json, Encoding.UTF8, "application/json"), json);
        };
    }

    private static T? ReadJson<T>(byte[] body)
        => body.Length == 0 ? default : JsonSerializer.Deserialize<T>(body, ApiClientJsonOptions.Default);

    private async Task<ApiResponse<T>> SendAsync<T>(
        HttpMethod method, string path, ContentFactory? content, Func<byte[], T?> read, CancellationToken ct)
    {
        var isRefresh = IsRefreshPath(path);
        // An access token known to be expired is renewed before the call rather than after a 401;
        // either way a call renews at most once.
        var renewed = !isRefresh && HasExpiredAccessToken()
            && await RenewAccessTokenAsync(ct).ConfigureAwait(false);

        var response = await SendOnceAsync(method, path, content, read, ct).ConfigureAwait(false);
        if (response.StatusCode != 401 || isRefresh || !response.SentToken || renewed)
            return response.Result;

        // 401 on a call that carried a token: renew once and repeat the call once.
        if (!HasRefreshToken)
        {
            EndSession(wasRefreshRejected: false);
            return response.Result;
        }
        if (!await RenewAccessTokenAsync(ct).ConfigureAwait(false))
            return response.Result;
        return (await SendOnceAsync(method, path, content, read, ct).ConfigureAwait(false)).Result;
    }

    private readonly record struct Outcome<T>(ApiResponse<T> Result, bool SentToken)
    {
        public int StatusCode => Result.StatusCode;
    }

    private async Task<Outcome<T>> SendOnceAsync<T>(
        HttpMethod method, string path, ContentFactory? content, Func<byte[], T?> read, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, BuildUri(path));
        string? requestJson = null;
        if (content is not null)
        {
            (request.Content, requestJson) = content();
        }

        string? token;
        lock (_tokenLock) token = _accessToken;
        var sentToken = !string.IsNullOrEmpty(token);
        if (sentToken) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        LogBody("→ " + method.Method + " " + path, path, requestJson);

        HttpResponseMessage httpResponse;
        try
        {
            httpResponse = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            // A cancellation the caller asked for says nothing about the server; a timeout does.
            ConnectivityMonitor.Instance.ReportCancellation(ex, ct);
            var byCaller = ct.IsCancellationRequested;
            if (!byCaller) _logger.Warning($"API {method.Method} {path}: no answer within {_http.Timeout.TotalSeconds:0} s");
            return new(Failure<T>(0, TransportFailure.CancelledCode,
                byCaller ? null : LocalizationService.Instance["Error_ServerConnectionFailed"]), sentToken);
        }
        catch (HttpRequestException ex)
        {
            var permanent = NetworkFailure.IsPermanent(ex);
            _logger.Warning($"API {method.Method} {path}: {(permanent ? "permanent" : "transient")} network failure: {ex.Message}");
            ConnectivityMonitor.Instance.Report(false, 0, TransportFailure.NetworkErrorCode);
            return new(Failure<T>(0, TransportFailure.NetworkErrorCode,
                LocalizationService.Instance["Error_ServerConnectionFailed"]), sentToken);
        }

        using (httpResponse)
        {
            var status = (int)httpResponse.StatusCode;
            byte[] body;
            try
            {
                body = await httpResponse.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                _logger.Warning($"API {method.Method} {path}: body not received: {ex.Message}");
                ConnectivityMonitor.Instance.Report(false, 0, TransportFailure.NetworkErrorCode);
                return new(Failure<T>(0, TransportFailure.NetworkErrorCode,
                    LocalizationService.Instance["Error_ServerConnectionFailed"]), sentToken);
            }

            var isText = typeof(T) != typeof(byte[]);
            var text = isText ? Encoding.UTF8.GetString(body) : null;
            if (CaptivePortalDetector.LooksLikeForeignResponder(httpResponse, text, _expectedHost))
            {
                _logger.Warning($"API {method.Method} {path}: answered by a captive portal (HTTP {status})");
                ConnectivityMonitor.Instance.Report(false, 0, CaptivePortalDetector.ErrorCode);
                return new(Failure<T>(0, TransportFailure.CaptivePortalCode,
                    LocalizationService.Instance["Error_ServerConnectionFailed"]), sentToken);
            }

            LogBody("← " + status + " " + path, path, text);

            if (httpResponse.IsSuccessStatusCode)
            {
                try
                {
                    var data = read(body);
                    ConnectivityMonitor.Instance.Report(true, status, null);
                    return new(new ApiResponse<T> { IsSuccess = true, Data = data, StatusCode = status }, sentToken);
                }
                catch (JsonException ex)
                {
                    _logger.Warning($"API {method.Method} {path}: unreadable answer: {ex.Message}");
                    ConnectivityMonitor.Instance.Report(false, status, "INVALID_RESPONSE");
                    return new(Failure<T>(status, "INVALID_RESPONSE", null), sentToken);
                }
            }

            var failure = ReadError<T>(status, text ?? string.Empty);
            failure.RetryAfter = RetryAfterOf(httpResponse);
            if (ProductCardUnavailable.IsExpectedReadOutcome(status, method.Method, path, failure.ErrorCode)
                || ProductKeyUnknown.IsExpectedOutcome(status, path, failure.ErrorCode)
                || TelemetryEndpointsUnknown.IsExpectedOutcome(status, path))
                _logger.Debug($"API {method.Method} {path}: {status} {failure.ErrorCode} (expected)");
            else
                _logger.Warning($"API {method.Method} {path}: {status} {failure.ErrorCode} {failure.ErrorMessage}");
            ConnectivityMonitor.Instance.Report(false, status, failure.ErrorCode);
            return new(failure, sentToken);
        }
    }

    /// <summary>
    /// Reads an RFC 7807 problem document: the machine code from <c>code</c> (or <c>errorCode</c>),
    /// the text from <c>detail</c>, <c>title</c> or <c>message</c>, and a signed denial when present.
    /// </summary>
    private static ApiResponse<T> ReadError<T>(int status, string text)
    {
        var result = new ApiResponse<T> { IsSuccess = false, StatusCode = status };
        if (string.IsNullOrWhiteSpace(text)) return result;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                fields[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
            }
            result.ErrorCode = Field(fields, "code") ?? Field(fields, "errorCode");
            result.ErrorMessage = Field(fields, "detail") ?? Field(fields, "title") ?? Field(fields, "message");
            result.SignedDenial = ServerSignedDenial.TryRead(fields);
        }
        catch (JsonException)
        {
            // A body that is no JSON (a proxy's error page) leaves code and message empty.
        }
        return result;

        static string? Field(Dictionary<string, string> fields, string name)
            => fields.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) && v != "null" ? v : null;
    }

    private static TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header?.Delta is { } delta) return delta;
        if (header?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }
        return null;
    }

    private static ApiResponse<T> Failure<T>(int status, string code, string? message)
        => new() { IsSuccess = false, StatusCode = status, ErrorCode = code, ErrorMessage = message };

    // ------------------------------------------------------------------
    // Token renewal
    // ------------------------------------------------------------------

    private bool HasExpiredAccessToken()
    {
        lock (_tokenLock)
            return !string.IsNullOrEmpty(_accessToken) && !string.IsNullOrEmpty(_refreshToken)
                && DateTime.UtcNow >= _accessExpiresAtUtc;
    }

    /// <summary>
    /// Renews the access token with the refresh token. Concurrent callers share one renewal: who
    /// waited finds the token already replaced and does not renew again.
    /// </summary>
    private async Task<bool> RenewAccessTokenAsync(CancellationToken ct)
    {
        string? tokenBefore;
        lock (_tokenLock) tokenBefore = _accessToken;

        try
        {
            await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        try
        {
            lock (_tokenLock)
            {
                if (_accessToken != tokenBefore) return !string.IsNullOrEmpty(_accessToken);
                if (string.IsNullOrEmpty(_refreshToken)) return false;
            }

            var body = new LiveRefreshBody(GetRefreshToken);
            var outcome = await SendOnceAsync<RefreshTokenResponse>(
                HttpMethod.Post, RefreshPath, JsonBody(body), ReadJson<RefreshTokenResponse>, ct).ConfigureAwait(false);
            var reply = outcome.Result;

            if (reply.IsSuccess && !string.IsNullOrEmpty(reply.Data?.AccessToken))
            {
                var data = reply.Data!;
                var expiresAt = DateTime.UtcNow.AddSeconds(data.ExpiresIn);
                string refresh;
                lock (_tokenLock)
                {
                    _accessToken = data.AccessToken;
                    // A server that does not rotate refresh tokens sends none back.
                    if (!string.IsNullOrEmpty(data.RefreshToken)) _refreshToken = data.RefreshToken;
                    _accessExpiresAtUtc = expiresAt;
                    refresh = _refreshToken ?? string.Empty;
                }
                _logger.Info("Access token renewed");
                TokensRefreshed?.Invoke(this, new TokensRefreshedEventArgs(data.AccessToken, refresh, expiresAt));
                return true;
            }

            // No answer: the session may still be good, keep it for the next try.
            if (TransportFailure.IsServerUnreachable(reply.StatusCode, reply.ErrorCode))
                return false;

            _logger.Warning($"Refresh token refused: {reply.StatusCode} {reply.ErrorCode}");
            EndSession(wasRefreshRejected: true);
            return false;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private void EndSession(bool wasRefreshRejected)
    {
        ClearTokens();
        SessionExpired?.Invoke(this, new SessionExpiredEventArgs(wasRefreshRejected));
    }

    private sealed class RefreshTokenResponse
    {
        public string AccessToken { get; set; } = string.Empty;
        public string? RefreshToken { get; set; }
        /// <summary>Lifetime of the access token in seconds.</summary>
        public int ExpiresIn { get; set; }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static bool IsRefreshPath(string path)
        => string.Equals(path.Split('?')[0].TrimStart('/'), RefreshPath.TrimStart('/'), StringComparison.OrdinalIgnoreCase);

    private Uri BuildUri(string path)
    {
        if (Uri.TryCreate(path, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return absolute;
        return new Uri(_config.BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/'));
    }

    /// <summary>Bodies are logged only when body logging is on, redacted, and never for /api/auth/.</summary>
    private void LogBody(string what, string path, string? json)
    {
        if (!RequestBodyRedactor.IsBodyLoggingEnabled || json is null) return;
        if (RequestBodyRedactor.IsSensitiveEndpoint(path) || RequestBodyRedactor.IsSensitiveEndpoint(path.TrimStart('/')))
        {
            _logger.Debug(what + " <body not logged>");
            return;
        }
        _logger.Debug(what + " " + RequestBodyRedactor.RedactBody(json));
    }

    public void Dispose()
    {
        _http.Dispose();
        _refreshGate.Dispose();
    }
}
