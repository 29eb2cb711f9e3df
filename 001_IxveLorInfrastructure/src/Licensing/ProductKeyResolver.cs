/*
 * Every check goes through ResolveAsync, which first looks in a short-lived in-memory table and
 * otherwise asks LicenseApiClient. It then takes one of three paths: a signed envelope is saved to
 * the cache as envelope and lease, a refusal clears the key and may cache a signed denial, and an
 * unreachable server is answered from the cached lease. Each path yields a LicenseVerdict. The
 * ILicenseCache it writes is shared with its readers, and Forget lets LicenseCacheInvalidator drop
 * held answers so that the next check asks the server again.
 */
using System.Collections.Concurrent;
using IxveLor.Contracts.Licensing;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Licensing;

/// <summary>One licence verdict as the gateway serves it; valid only when the server's signed payload says so.</summary>
public sealed class LicenseVerdict
{
    /// <summary>
    /// Copy overwrites this with Memory for held answers, so it tells where this particular answer
    /// came from.
    /// </summary>
    public VerdictOrigin Origin { get; init; }

    /// <summary>The server's signed verdict (or signed refusal); passed to the SDK unchanged.</summary>
    public SignedVerdictEnvelope? Envelope { get; init; }

    public SignedVerdictPayload? Payload { get; init; }

    /// <summary>
    /// True only for a signed payload whose isValid reads true, or for an offline lease that passed
    /// IsUsableAt and its offline horizon.
    /// </summary>
    public bool IsValid { get; init; }

    public LicenseCheckStatus Status { get; init; }

    public string? ErrorCode { get; init; }

    public string? Message { get; init; }

    /// <summary>The HTTP status of the server's answer; 0 when none came.</summary>
    public int StatusCode { get; init; }

    public bool IsOffline { get; init; }
}

/// <summary>
/// Resolves a product key to the server's licence verdict through <see cref="LicenseApiClient"/>. A signed
/// verdict is cached; when the server cannot be reached, a cached verdict the server signed as valid is served
/// until its signed offline horizon, and never from a clock turned back. Answers are held for
/// <see cref="MemoryTime"/> so that one command's several checks make one call.
/// </summary>
public sealed class ProductKeyResolver
{
    public static readonly TimeSpan MemoryTime = TimeSpan.FromSeconds(30);

    private readonly LicenseApiClient _licenseApi;
    private readonly ILicenseCache _cache;
    private readonly ILogger _logger;
    private readonly TimeManipulationGuard? _clockGuard;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Keyed by "productKey|fingerprint", ignoring case, so one key asked for two machines holds
    /// two answers; only server answers are stored here.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, LicenseVerdict Verdict)> _memory = new(StringComparer.OrdinalIgnoreCase);

    public ProductKeyResolver(
        LicenseApiClient licenseApi,
        ILicenseCache cache,
        ILogger logger,
        TimeManipulationGuard? clockGuard = null,
        Func<DateTime>? utcNow = null)
    {
        _licenseApi = licenseApi ?? throw new ArgumentNullException(nameof(licenseApi));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clockGuard = clockGuard;
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
    }

    public async Task<LicenseVerdict> ResolveAsync(LicenseVerifyRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        DateTime now = _utcNow();
        string memoryKey = request.ProductKey + "|" + request.MachineFingerprint;
        // The second test rejects an answer stamped in the future: if an answer was held 15
        // seconds ahead of now, now - At is -15 s, which passes the 30-second test, but now >= At
        // fails, so the server is asked.
        if (_memory.TryGetValue(memoryKey, out var held) && now - held.At < MemoryTime && now >= held.At)
        {
            return Copy(held.Verdict, VerdictOrigin.Memory);
        }

        ApiResponse<SignedVerdictEnvelope> response = await _licenseApi.VerifyLicenseAsync(request, ct).ConfigureAwait(false);
        // Only an unreachable server leads to the cache; this path returns before the memory
        // store, so each check while offline tries the server again.
        if (TransportFailure.IsServerUnreachable(response.StatusCode, response.ErrorCode))
        {
            return FromCacheWhileOffline(request.ProductKey, response, now);
        }

        // Only a success whose envelope is usable counts as a server verdict; anything else, a
        // success without a usable envelope included, is handled as a refusal.
        LicenseVerdict verdict = response.IsSuccess && response.Data is { IsUsable: true } envelope
            ? FromServerEnvelope(request.ProductKey, envelope, now)
            : FromServerRefusal(request.ProductKey, response, now);
        _memory[memoryKey] = (now, verdict);
        return verdict;
    }

    /// <summary>Drops the held answers of a product key (or all with null).</summary>
    public void Forget(string? productKey = null)
    {
        if (productKey == null)
        {
            _memory.Clear();
            return;
        }

        // The "|" bounds the match: Forget("ABC") drops "abc|f1" but keeps "ABCD|f1". Keys is a
        // snapshot of the concurrent dictionary, so removing inside the loop is allowed.
        foreach (string key in _memory.Keys.Where(k => k.StartsWith(productKey + "|", StringComparison.OrdinalIgnoreCase)))
        {
            _memory.TryRemove(key, out _);
        }
    }

    private LicenseVerdict FromServerEnvelope(string productKey, SignedVerdictEnvelope envelope, DateTime now)
    {
        // The response's envelope is stamped in place with the key asked for and the time, because
        // the cache files both records under ProductKey.
        envelope.ProductKey = productKey;
        envelope.SavedAt = now;
        SignedVerdictPayload? payload = SignedVerdictPayload.Parse(envelope.SignedPayload);
        bool isValid = SignedVerdictPayload.ReadIsValid(envelope.SignedPayload) == true;
        _cache.SaveVerdictEnvelope(envelope);
        _cache.CacheLease(CachedLeaseInfo.FromEnvelope(envelope, now));
        // Status takes the payload's wire status when there is one; otherwise it is Valid for a
        // valid payload and Unknown for anything else. ErrorCode is null only when the payload is
        // valid; otherwise it is the payload's code, or NotActivated when the payload has none.
        return new LicenseVerdict
        {
            Origin = VerdictOrigin.Server,
            Envelope = envelope,
            Payload = payload,
            IsValid = isValid,
            Status = payload?.Status is int s ? LicenseCheckStatuses.FromWire(s) : (isValid ? LicenseCheckStatus.Valid : LicenseCheckStatus.Unknown),
            ErrorCode = isValid ? null : payload?.ErrorCode ?? LicenseErrorCodes.NotActivated,
            StatusCode = 200,
        };
    }

    private LicenseVerdict FromServerRefusal(string productKey, ApiResponse<SignedVerdictEnvelope> response, DateTime now)
    {
        // An explicit refusal outlives any lease cached before it.
        _cache.InvalidateByProductKey(productKey);
        SignedVerdictEnvelope? envelope = null;
        // A signed denial is cached as a lease record, which FromEnvelope marks FromRefusal unless
        // its payload reads isValid true, so the lease lookups skip it. It is not saved as a
        // verdict envelope, and the earlier envelope was just dropped.
        if (response.SignedDenial is { } denial)
        {
            envelope = new SignedVerdictEnvelope
            {
                SignedPayload = denial.SignedPayload,
                Signature = denial.Signature,
                SignedAt = denial.SignedAt,
                KeyVersion = denial.KeyVersion,
                ProductKey = productKey,
                SavedAt = now,
            };
            _cache.CacheLease(CachedLeaseInfo.FromEnvelope(envelope, now));
        }

        _logger.Info($"[ProductKeyResolver] Server refused: status={response.StatusCode} code={response.ErrorCode ?? "none"}");
        // A 404 maps to NotFound and any other refusal to Blocked; the origin is SignedRefusal
        // only when a signed denial came with the refusal.
        return new LicenseVerdict
        {
            Origin = envelope != null ? VerdictOrigin.SignedRefusal : VerdictOrigin.Server,
            Envelope = envelope,
            Payload = SignedVerdictPayload.Parse(envelope?.SignedPayload),
            IsValid = false,
            Status = response.StatusCode == 404 ? LicenseCheckStatus.NotFound : LicenseCheckStatus.Blocked,
            ErrorCode = response.ErrorCode ?? LicenseErrorCodes.NotActivated,
            Message = response.ErrorMessage,
            StatusCode = response.StatusCode,
        };
    }

    private LicenseVerdict FromCacheWhileOffline(string productKey, ApiResponse<SignedVerdictEnvelope> response, DateTime now)
    {
        // This lookup leaves refusals out, so a cached signed refusal never opens offline work.
        CachedLeaseInfo? lease = _cache.GetCachedLeaseByProductKey(productKey);
        bool clockTurnedBack = _clockGuard?.IsClockRolledBack() == true;
        // Both limits must hold: a lease with ten days left whose cacheValidUntil passed yesterday
        // is not served.
        if (lease != null && !clockTurnedBack && lease.IsUsableAt(now)
            && lease.OfflineModeExpiresAt is { } until && now <= until)
        {
            _logger.Info("[ProductKeyResolver] Server unreachable; serving the signed lease until " + until.ToString("O"));
            return new LicenseVerdict
            {
                Origin = VerdictOrigin.Lease,
                Envelope = _cache.GetVerdictEnvelope(productKey),
                Payload = SignedVerdictPayload.Parse(lease.SignedPayload),
                IsValid = true,
                Status = LicenseCheckStatus.Valid,
                StatusCode = response.StatusCode,
                IsOffline = true,
            };
        }

        // No stored envelope or payload goes out on this path. TimeInference marks a clock turned
        // back; NoConnection covers the rest.
        return new LicenseVerdict
        {
            Origin = clockTurnedBack ? VerdictOrigin.TimeInference : VerdictOrigin.NoConnection,
            IsValid = false,
            Status = LicenseCheckStatus.NetworkError,
            ErrorCode = response.ErrorCode ?? TransportFailure.NetworkErrorCode,
            Message = response.ErrorMessage,
            StatusCode = response.StatusCode,
            IsOffline = true,
        };
    }

    /// <summary>
    /// A new verdict is built so that the held one keeps its own origin; the Envelope and Payload
    /// objects are shared with it, not copied.
    /// </summary>
    private static LicenseVerdict Copy(LicenseVerdict v, VerdictOrigin origin) => new()
    {
        Origin = origin,
        Envelope = v.Envelope,
        Payload = v.Payload,
        IsValid = v.IsValid,
        Status = v.Status,
        ErrorCode = v.ErrorCode,
        Message = v.Message,
        StatusCode = v.StatusCode,
        IsOffline = v.IsOffline,
    };
}
