namespace IxveLor.Infrastructure.Validation;

/// <summary>
/// Why a manifest or release signature did not verify. <see cref="None"/> is the value a valid
/// result carries.
/// </summary>
public enum ManifestSignatureFailure
{
    None,

    /// <summary>The check could not run (unreadable manifest or payload, crypto failure).</summary>
    CheckDidNotRun,

    /// <summary>The manifest hash or the signature does not match.</summary>
    Rejected,

    /// <summary>The bundle is not the one the sidecar describes.</summary>
    BundleMismatch,

    /// <summary>Signed with a key version other than the trusted one.</summary>
    KeyVersionUnknown,
}
