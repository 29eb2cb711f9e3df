/*
 * Checks manifest-key pinning and the signature validator with an RSA key created per process, not
 * one the build trusts. Sign serializes a payload with the canonical signing options,
 * canonicalizes the JSON and signs its UTF-8 bytes with RSA PKCS#1 v1.5 over SHA-256.
 * AppUpdateCheckerTests reuses it for release offers. Sidecar hashes the canonical manifest and
 * the bundle, records key version 3 and then signs the sidecar's own signature payload.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLor.Contracts.Json;
using IxveLor.Contracts.Manifests;
using IxveLor.Infrastructure.Validation;
using Xunit;

namespace IxveLor.Tests.Updates;

/// <summary>A release manifest signed with a key the test makes, checked by the validator directly.</summary>
public class ManifestSignatureValidatorTests
{
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly string Pem = Key.ExportSubjectPublicKeyInfoPem();
    private const string Manifest = "{\"version\":\"2.1.0\",\"files\":[{\"name\":\"a.dll\",\"size\":10}]}";
    private static readonly byte[] Bundle = Encoding.UTF8.GetBytes("bundle bytes");

    /// <summary>
    /// The JSON is canonicalized before signing, so key order and whitespace in the serialized
    /// payload do not change the signed bytes.
    /// </summary>
    internal static string Sign(RSA key, object payload) => Convert.ToBase64String(key.SignData(
        Encoding.UTF8.GetBytes(JsonCanonicalizer.Canonicalize(JsonSerializer.Serialize(payload, ManifestJsonOptions.CanonicalSigning))),
        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// The manifest hash is taken over the canonical form, so any layout of the same JSON hashes
    /// alike.
    /// </summary>
    private static ReleaseManifestSidecar Sidecar(string manifest, byte[] bundle)
    {
        var sidecar = new ReleaseManifestSidecar
        {
            ManifestSha256 = Sha(Encoding.UTF8.GetBytes(JsonCanonicalizer.Canonicalize(manifest))),
            BundleSha256 = Sha(bundle),
            KeyVersion = 3,
        };
        // Signed after the hashes and key version are set, so the signature covers them.
        sidecar.Signature = Sign(Key, sidecar.ToSignaturePayload());
        return sidecar;
    }

    [Fact]
    public void TestKey_IsRefusedByTheBuildPins_AndAcceptedOnlyWhenItsThumbprintIsPinned()
    {
        var thumbprint = ManifestSigningPublicKeyCache.ComputeThumbprint(Pem);

        // The build's own pins do not include a key made at test time, so EnsurePinned throws with
        // NotUsable.
        var refused = Assert.Throws<ManifestKeyUnavailableException>(() =>
            ManifestSigningPublicKeyCache.EnsurePinned(thumbprint, 3, ManifestSigningPublicKeyCache.TrustedManifestThumbprints));
        Assert.Equal(ManifestKeyFailure.NotUsable, refused.Failure);
        // Does not throw: a pin list holding the thumbprint admits it even when the thumbprint is
        // given upper-cased.
        ManifestSigningPublicKeyCache.EnsurePinned(thumbprint.ToUpperInvariant(), 3, [thumbprint]);
    }

    [Fact]
    public void SignedManifest_VerifiesWhateverItsLayout()
    {
        using var validator = new ManifestSignatureValidator(Pem, 3);

        // The same fields in another order with extra spaces still validate against a sidecar made
        // from the compact form.
        var result = validator.Validate("{ \"files\": [ { \"size\": 10, \"name\": \"a.dll\" } ], \"version\": \"2.1.0\" }", Bundle, Sidecar(Manifest, Bundle));

        Assert.True(result.IsValid, result.ErrorMessage);
    }

    [Fact]
    public void TamperedManifestBundleKeyVersionOrResignedHashes_AreRefused()
    {
        using var validator = new ManifestSignatureValidator(Pem, 3);
        var tampered = Manifest.Replace("\"size\":10", "\"size\":11");

        // One changed size makes the canonical hash differ, so Rejected. Bundle bytes [1, 2] do
        // not match the signed bundle hash, so BundleMismatch.
        Assert.Equal(ManifestSignatureFailure.Rejected, validator.Validate(tampered, Bundle, Sidecar(Manifest, Bundle)).Failure);
        Assert.Equal(ManifestSignatureFailure.BundleMismatch, validator.Validate(Manifest, [1, 2], Sidecar(Manifest, Bundle)).Failure);

        var otherKeyVersion = Sidecar(Manifest, Bundle);
        otherKeyVersion.KeyVersion = 4;
        // The validator was built for key version 3, so a sidecar naming 4 is refused as
        // KeyVersionUnknown.
        Assert.Equal(ManifestSignatureFailure.KeyVersionUnknown, validator.Validate(Manifest, Bundle, otherKeyVersion).Failure);

        // Hashes recomputed for the tampered manifest, signature left as it was: the signature no longer covers them.
        var rehashed = Sidecar(Manifest, Bundle);
        rehashed.ManifestSha256 = Sidecar(tampered, Bundle).ManifestSha256;
        var result = validator.Validate(tampered, Bundle, rehashed);
        Assert.False(result.IsValid);
        Assert.Equal(ManifestSignatureFailure.Rejected, result.Failure);

        // A valid signature from a different key over the same payload is still Rejected.
        using var otherKey = RSA.Create(2048);
        var foreign = Sidecar(Manifest, Bundle);
        foreign.Signature = Sign(otherKey, foreign.ToSignaturePayload());
        Assert.Equal(ManifestSignatureFailure.Rejected, validator.Validate(Manifest, Bundle, foreign).Failure);
    }
}
