using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxveLor.Infrastructure.Security;

/// <summary>Why an Authenticode check did not pass; <see cref="None"/> for a valid result.</summary>
public enum AuthenticodeFailure
{
    None = 0,

    /// <summary>The file carries no signature, or it cannot be read.</summary>
    NotSigned,

    /// <summary>The signer's chain ends in a self-signed root this machine does not trust (a developer build).</summary>
    SelfSignedRoot,

    /// <summary>The signer's chain does not build to a trusted root for another reason.</summary>
    UntrustedChain,
}

/// <summary>Checks the Authenticode signer of the program's own binaries.</summary>
public static class AuthenticodeVerifier
{
    /// <summary>
    /// Reads the signer certificate of <paramref name="path"/> and builds its chain against the
    /// machine's trusted roots (revocation is not checked: an offline machine must not read as
    /// unsigned).
    /// </summary>
    public static AuthenticodeVerificationResult VerifyPlatformBinary(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        X509Certificate2 signer;
        try
        {
#pragma warning disable SYSLIB0057
            signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException or IOException)
        {
            return AuthenticodeVerificationResult.Invalid(AuthenticodeFailure.NotSigned, ex.Message);
        }

        using (signer)
        using (var chain = new X509Chain())
        {
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (chain.Build(signer))
            {
                return AuthenticodeVerificationResult.Valid;
            }

            var root = chain.ChainElements.Count > 0 ? chain.ChainElements[^1].Certificate : signer;
            bool untrustedRoot = chain.ChainStatus.Any(static s => s.Status == X509ChainStatusFlags.UntrustedRoot);
            string reason = string.Join("; ", chain.ChainStatus.Select(static s => s.StatusInformation.Trim()));
            return untrustedRoot && root.SubjectName.RawData.AsSpan().SequenceEqual(root.IssuerName.RawData)
                ? AuthenticodeVerificationResult.Invalid(AuthenticodeFailure.SelfSignedRoot, reason)
                : AuthenticodeVerificationResult.Invalid(AuthenticodeFailure.UntrustedChain, reason);
        }
    }
}
