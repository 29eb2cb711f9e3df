using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Licensing;

/// <summary>
/// Determines a specific <see cref="BlockReason"/> from a license-block
/// result + cached lease info. HomeWindow and LicensingWindow use the
/// reason to render localized, actionable user messages instead of a
/// generic Неизвестная причина.
///
/// Exposed as a public static so both windows share it.
/// </summary>
public static class BlockReasonResolver
{
    /// <summary>
    /// Well-known machine error code for "no devices bound to license yet".
    /// </summary>
    public const string NotBoundCode = "NOT_BOUND";

    public static BlockReason Determine(
        CachedLeaseInfo? cached,
        string? errorMessage,
        string? errorCode)
    {
        // A missing cached lease always gives NoLicense, whatever the error code says.
        if (cached == null)
            return BlockReason.NoLicense;

        // Structured error_code from the server: each known code resolves to its own reason.
        if (string.Equals(errorCode, "LICENSE_EXPIRED", StringComparison.Ordinal))
            return BlockReason.LicenseExpired;
        // LICENSE_NOT_ACTIVE is reported as LicenseRevoked. Codes are compared ordinally, so a
        // lower-case code falls through to the later checks.
        if (string.Equals(errorCode, "LICENSE_NOT_ACTIVE", StringComparison.Ordinal))
            return BlockReason.LicenseRevoked;
        if (string.Equals(errorCode, "LICENSE_NOT_FOUND", StringComparison.Ordinal))
            return BlockReason.NoLicense;

        // Lease expiry
        if (cached.LeaseExpiresAt.HasValue &&
            DateTime.UtcNow > cached.LeaseExpiresAt.Value)
        {
            // Lease past its end — distinguish an elapsed grace period from a plain lease expiry.
            if (cached.GracePeriodEnd.HasValue &&
                DateTime.UtcNow > cached.GracePeriodEnd.Value)
                return BlockReason.GracePeriodExpired;
            // A lease past its end with no GracePeriodEnd, or with that time still ahead, gives
            // LeaseExpired.
            return BlockReason.LeaseExpired;
        }

        // Offline window
        if (cached.OfflineModeExpiresAt.HasValue &&
            DateTime.UtcNow > cached.OfflineModeExpiresAt.Value)
            return BlockReason.OfflineExpired;

        // Specific machine error code fall-through.
        if (!string.IsNullOrEmpty(errorCode))
        {
            // NOT_BOUND is checked only after the lease and offline checks. An expired lease takes
            // priority over a missing binding.
            if (string.Equals(errorCode, NotBoundCode, StringComparison.Ordinal))
                return BlockReason.MachineNotBound;
            // A genuine transport failure where the server never decided —
            // not a server verdict. The catch list lives in TransportFailure.
            if (TransportFailure.IsTransportOnlyCode(errorCode))
                return BlockReason.NetworkError;
            // A distinct server code we simply have no wording for yet.
            return BlockReason.Unknown;
        }

        // No error code and no elapsed date also gives Unknown.
        return BlockReason.Unknown;
    }
}
