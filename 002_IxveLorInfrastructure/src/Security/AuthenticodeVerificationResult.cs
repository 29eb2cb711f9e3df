namespace IxveLor.Infrastructure.Security;

/// <summary>
/// Outcome of verifying an Authenticode signature (and optional publisher pin).
/// </summary>
public sealed record AuthenticodeVerificationResult(bool IsValid, string? ErrorMessage)
{
    /// <summary>
    /// One shared success instance; its Failure keeps the enum default.
    /// </summary>
    public static AuthenticodeVerificationResult Valid { get; } =
        new(true, null);

    public AuthenticodeFailure Failure { get; init; }

    /// <summary>
    /// Every invalid result carries both a failure kind and a reason text.
    /// </summary>
    public static AuthenticodeVerificationResult Invalid(AuthenticodeFailure failure, string reason)
        => new(false, reason) { Failure = failure };
}
