namespace IxveLor.Infrastructure.Security;

/// <summary>
/// Why an Authenticode check did not pass (<see cref="AuthenticodeVerificationResult.Failure"/>);
/// <see cref="None"/> is the value a valid result carries.
/// </summary>
public enum AuthenticodeFailure
{
    None,

    /// <summary>The file carries no signature.</summary>
    NotSigned,

    /// <summary>The signature chains to a self-signed root that the machine does not trust.</summary>
    SelfSignedRoot,

    /// <summary>The signature is present but invalid, expired, revoked or otherwise not trusted.</summary>
    Untrusted,

    /// <summary>The check could not run here (no file, or no Authenticode on this system).</summary>
    CheckDidNotRun,
}
