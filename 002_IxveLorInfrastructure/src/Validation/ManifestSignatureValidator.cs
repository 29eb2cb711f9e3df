/*
 * Verifies signed release data against one RSA public key imported from PEM. Validate
 * canonicalizes the manifest JSON and matches its SHA-256 hex to the sidecar, matches the bundle's
 * SHA-256 the same way, checks the key version, then verifies the sidecar's signature over its
 * canonicalized signature payload. VerifyAppReleaseSignature runs only the key-version and
 * signature steps, for an app release payload. Check failures come back as results carrying a
 * failure kind, while null arguments and use after Dispose throw. Both methods share the RSA
 * instance, which Dispose releases.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLor.Contracts.Json;
using IxveLor.Contracts.Manifests;

namespace IxveLor.Infrastructure.Validation;

/// <summary>
/// Owns the RSA key for its lifetime, so callers must dispose it, and both verify methods throw
/// ObjectDisposedException afterwards.
/// </summary>
public sealed class ManifestSignatureValidator : IDisposable
{
    private readonly RSA rsa;
    private readonly int trustedKeyVersion;
    private bool disposed;

    /// <summary>
    /// ImportFromPem throws here if the PEM holds no usable key. trustedKeyVersion is the only key
    /// version either method accepts.
    /// </summary>
    public ManifestSignatureValidator(string publicKeyPem, int trustedKeyVersion)
    {
        ArgumentNullException.ThrowIfNull(publicKeyPem);
        rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem.AsSpan());
        this.trustedKeyVersion = trustedKeyVersion;
    }

    public ManifestSignatureValidationResult Validate(string manifestJson, byte[] bundleBytes, ReleaseManifestSidecar sidecar)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(manifestJson);
        ArgumentNullException.ThrowIfNull(bundleBytes);
        ArgumentNullException.ThrowIfNull(sidecar);

        string canonicalManifest;
        try
        {
            // The hash covers the canonical form, not the raw text, so the sidecar hash must come
            // from the same canonicalization. A canonicalizer exception reports CheckDidNotRun
            // rather than Rejected.
            canonicalManifest = JsonCanonicalizer.Canonicalize(manifestJson);
        }
        catch (Exception ex)
        {
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.CheckDidNotRun, "manifest canonicalization failed: " + ex.Message);
        }

        byte[] manifestBytes = Encoding.UTF8.GetBytes(canonicalManifest);
        var manifestHashBytes = SHA256.HashData(manifestBytes);
        // BitConverter.ToString yields dash-separated pairs, so bytes 0xAB, 0x0C become "AB-0C"
        // and then "ab0c". The full digest gives 64 hex chars, and the comparison below ignores
        // case.
        string manifestHash = BitConverter.ToString(manifestHashBytes).Replace("-", "").ToLowerInvariant();

        if (!string.Equals(manifestHash, sidecar.ManifestSha256, StringComparison.OrdinalIgnoreCase))
        {
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.Rejected, "SHA-256 of manifest does not match sidecar");
        }

        // The bundle is checked only after the manifest hash matches, so a bad manifest reports
        // Rejected even if the bundle differs too.
        var bundleHashBytes = SHA256.HashData(bundleBytes);
        string bundleHash = BitConverter.ToString(bundleHashBytes).Replace("-", "").ToLowerInvariant();
        if (!string.Equals(bundleHash, sidecar.BundleSha256, StringComparison.OrdinalIgnoreCase))
        {
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.BundleMismatch, "SHA-256 of bundle does not match sidecar");
        }

        // Both hash checks run before this one, so a hash mismatch is reported ahead of an unknown
        // key version.
        if (sidecar.KeyVersion != trustedKeyVersion)
        {
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.KeyVersionUnknown, $"Sidecar key version {sidecar.KeyVersion} does not match trusted key version {trustedKeyVersion}");
        }

        string canonicalSignaturePayload;
        try
        {
            // The signature covers the sidecar's payload, not the manifest itself, which is tied
            // in through the hashes checked above.
            var signaturePayload = sidecar.ToSignaturePayload();
            string rawPayloadJson = JsonSerializer.Serialize(signaturePayload, ManifestJsonOptions.CanonicalSigning);
            canonicalSignaturePayload = JsonCanonicalizer.Canonicalize(rawPayloadJson);
        }
        catch (Exception ex)
        {
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.CheckDidNotRun, "signature payload canonicalization failed: " + ex.Message);
        }

        try
        {
            // Malformed base64 throws FormatException, which the catch below turns into
            // CheckDidNotRun. VerifyAppReleaseSignature reports the same input as Rejected.
            byte[] signatureBytes = Convert.FromBase64String(sidecar.Signature);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(canonicalSignaturePayload);

            // The signer must use PKCS#1 v1.5 padding with SHA-256 over these exact UTF-8
            // canonical bytes, or verification returns false.
            bool verified = rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!verified)
            {
                return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.Rejected, "Signature verification failed");
            }
        }
        catch (Exception ex)
        {
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.CheckDidNotRun, "verification process failed: " + ex.Message);
        }

        return ManifestSignatureValidationResult.Valid;
    }

    public ManifestSignatureValidationResult VerifyAppReleaseSignature(AppReleaseSignaturePayload payload, string base64Signature)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(base64Signature);

        // The key version is checked before any serialization, so a wrong version never reaches
        // the cryptographic step.
        if (payload.KeyVersion != trustedKeyVersion)
        {
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.KeyVersionUnknown, $"Payload key version {payload.KeyVersion} does not match trusted key version {trustedKeyVersion}");
        }

        string canonicalPayload;
        try
        {
            // It is serialized with the CanonicalSigning options, then canonicalized, the same way
            // Validate builds the sidecar payload.
            string rawPayloadJson = JsonSerializer.Serialize(payload, ManifestJsonOptions.CanonicalSigning);
            canonicalPayload = JsonCanonicalizer.Canonicalize(rawPayloadJson);
        }
        catch (Exception ex)
        {
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.CheckDidNotRun, "Canonicalization failed: " + ex.Message);
        }

        try
        {
            byte[] signatureBytes = Convert.FromBase64String(base64Signature);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);

            bool verified = rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return verified ? ManifestSignatureValidationResult.Valid : ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.Rejected, "Signature verification failed");
        }
        catch (FormatException ex)
        {
            // Here bad base64 counts as a rejected signature, not a check that could not run.
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.Rejected, "Invalid signature string format: " + ex.Message);
        }
        catch (Exception ex)
        {
            return ManifestSignatureValidationResult.Invalid(ManifestSignatureFailure.CheckDidNotRun, "Cryptographic validation failed: " + ex.Message);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
    }

    public void Dispose()
    {
        // The flag makes a second Dispose a no-op instead of disposing the RSA key twice.
        if (!disposed)
        {
            rsa.Dispose();
            disposed = true;
        }
    }
}
