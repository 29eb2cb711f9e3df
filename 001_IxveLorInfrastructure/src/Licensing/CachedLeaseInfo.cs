namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// One cached licence verdict: the server's signed payload and signature, and the dates read from it.
/// </summary>
public sealed class CachedLeaseInfo
{
    public Guid LicenseId { get; set; }

    public Guid? ProductId { get; set; }

    public string ProductKey { get; set; } = string.Empty;

    public string? ProductName { get; set; }

    /// <summary>The JSON text the server signed; never re-serialised.</summary>
    public string? SignedPayload { get; set; }

    public string? Signature { get; set; }

    public DateTime? SignedAt { get; set; }

    public int? KeyVersion { get; set; }

    public string? PublicKeyPem { get; set; }

    /// <summary>The signed payload's isValid; null when there is no readable payload.</summary>
    public bool? SignedIsValid { get; set; }

    /// <summary>True when the record keeps a refusal rather than a lease.</summary>
    public bool? FromRefusal { get; set; }

    public string? ErrorCode { get; set; }

    public DateTime? LeaseExpiresAt { get; set; }

    public DateTime? GracePeriodEnd { get; set; }

    /// <summary>Until when the verdict may be served without the server (the signed cacheValidUntil).</summary>
    public DateTime? OfflineModeExpiresAt { get; set; }

    public DateTime? CachedAt { get; set; }

    /// <summary>Only a signed, valid, unexpired lease counts.</summary>
    public bool IsUsableAt(DateTime nowUtc) =>
        FromRefusal != true
        && SignedIsValid == true
        && !string.IsNullOrEmpty(Signature)
        && (LeaseExpiresAt is null || nowUtc <= (GracePeriodEnd ?? LeaseExpiresAt).Value);

    /// <summary>Builds the record of a signed verdict; the dates come from the signed payload only.</summary>
    public static CachedLeaseInfo FromEnvelope(SignedVerdictEnvelope envelope, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        SignedVerdictPayload? payload = SignedVerdictPayload.Parse(envelope.SignedPayload);
        bool? isValid = SignedVerdictPayload.ReadIsValid(envelope.SignedPayload);
        return new CachedLeaseInfo
        {
            LicenseId = payload?.LicenseId ?? Guid.Empty,
            ProductId = envelope.ProductId,
            ProductKey = envelope.ProductKey,
            ProductName = envelope.ProductName,
            SignedPayload = envelope.SignedPayload,
            Signature = envelope.Signature,
            SignedAt = envelope.SignedAt,
            KeyVersion = envelope.KeyVersion,
            PublicKeyPem = envelope.PublicKeyPem,
            SignedIsValid = isValid,
            FromRefusal = isValid != true,
            ErrorCode = payload?.ErrorCode,
            LeaseExpiresAt = payload?.ExpiresAt,
            OfflineModeExpiresAt = payload?.CacheValidUntil,
            CachedAt = nowUtc,
        };
    }
}

/// <summary>Why a product is blocked, for the words the windows show (see <see cref="BlockReasonResolver"/>).</summary>
public enum BlockReason
{
    Unknown,
    NoLicense,
    LicenseExpired,
    LicenseRevoked,
    LeaseExpired,
    GracePeriodExpired,
    OfflineExpired,
    MachineNotBound,
    NetworkError,
}
