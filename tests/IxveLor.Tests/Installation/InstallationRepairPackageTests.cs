/*
 * Runs repair against a loopback server that serves the release check, the signing public key and
 * the package bytes, and checks which packages repair accepts. The first fetch allows a
 * same-version package and must return the exact bytes. The following fetches show that default
 * options refuse it, that a newer served version is refused with that version in the message, and
 * that a 1.3 package whose package code differs from the installed one returns no path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLor.Contracts.Manifests;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation.Integrity;
using IxveLor.Infrastructure.Updates;
using IxveLor.Infrastructure.Validation;
using IxveLor.Tests.ApiClient;
using IxveLor.Tests.Updates;
using Xunit;

namespace IxveLor.Tests.Installation;

// UpdateSettingsStorage (the channel) is process-wide, as in the other update tests.
[Collection("Connectivity")]
public class InstallationRepairPackageTests
{
    /// <summary>
    /// One 2048-bit key signs every release and is pinned by thumbprint in the key cache, so
    /// signatures verify.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("the panel's installer, version 1.3");
    private static readonly Guid ProductCode = Guid.NewGuid();
    /// <summary>
    /// The installed package code, which the fake also reports for the downloaded bytes until
    /// DownloadedCode is changed.
    /// </summary>
    private const string PackageCode = "{6F2B1D8E-0000-4C1A-9A55-0123456789AB}";

    [Fact]
    public async Task Repair_downloads_the_installed_versions_package_by_the_update_chain_and_takes_only_the_installed_package()
    {
        // The check handler captures this variable, so reassigning it changes what later checks
        // serve.
        var served = "1.3.0.0";
        using var server = new LoopbackApi();
        server.On("GET /api/app-updates/check", (_, _) => (200, JsonSerializer.Serialize(Release(served, server.Port))))
            .On("GET /api/manifest-signing/public-key", (_, _) => (200, JsonSerializer.Serialize(new { publicKeyPem = Key.ExportSubjectPublicKeyInfoPem(), version = 3 })))
            .On("GET /files/panel.msi", (_, _) => (200, Encoding.UTF8.GetString(Package)));
        var api = new AppUpdateApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));
        var updates = Path.Combine(TestDataDirectory.Root, "repair-" + Guid.NewGuid().ToString("N"));
        // The override is static, so it points at a per-test directory and is cleared in finally.
        UpdateSettingsStorage.RootOverride = updates;
        // Each checker shares the API client, trusts the test key's thumbprint, stores files under
        // this test's Updates folder and allows only 127.0.0.1.
        AppUpdateChecker Checker(string version) => new("user-panel", version, api,
            () => new ManifestSigningPublicKeyCache(server.BaseUrl, null, null, null, [ManifestSigningPublicKeyCache.ComputeThumbprint(Key.ExportSubjectPublicKeyInfoPem())]),
            new UpdateFileManager("user-panel", Path.Combine(updates, "Updates")), new AppUpdateCheckerTests.HttpsAsLoopbackHttp(), ["127.0.0.1"], TimeSpan.FromSeconds(5));
        var installed = new Installed(PackageCode);
        Task<RepairPackageDownload> Fetch(UpdatePackageOptions options) =>
            InstallationRepair.FetchPackageAsync(installed, ProductCode, options, api, Checker, CancellationToken.None);

        try
        {
            var repair = new UpdatePackageOptions { RejectDowngradeOverride = false };
            var download = await Fetch(repair);
            Assert.True(download.Path is not null, download.Refusal);
            Assert.Equal(Package, File.ReadAllBytes(download.Path));

            // The update rule refuses a package that is not newer; a newer release on the channel is not the installed one.
            Assert.Null((await Fetch(new UpdatePackageOptions())).Path);
            served = "1.4.0.0";
            Assert.Contains("1.4.0.0", (await Fetch(repair)).Refusal);

            // A package of the same version built otherwise is not what the installer holds: refused and removed.
            served = "1.3.0.0";
            // The same bytes now report another package code, so they look like a different build
            // of 1.3.
            installed.DownloadedCode = "{00000000-0000-0000-0000-000000000001}";
            var other = await Fetch(repair);
            Assert.Null(other.Path);
            // Only one folder remains under Updates, so the refused download was not kept.
            Assert.Single(Directory.GetDirectories(Path.Combine(updates, "Updates")));
        }
        finally
        {
            UpdateSettingsStorage.RootOverride = null;
        }
    }

    private static AppUpdateInfo Release(string version, int port)
    {
        // The same lowercase hex digest goes into the Sha256 field and the signed payload, so both
        // checks agree.
        var sha = Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant();
        return new AppUpdateInfo
        {
            LatestVersion = version,
            DownloadUrl = $"https://127.0.0.1:{port}/files/panel.msi",
            Sha256 = sha,
            Signature = ManifestSignatureValidatorTests.Sign(Key, new AppReleaseSignaturePayload { Version = version, Channel = "stable", Sha256 = sha, KeyVersion = 3 }),
            SignatureKeyVersion = 3,
        };
    }

    /// <summary>Windows Installer's view of the installed panel: version 1.3 and its package code.</summary>
    private sealed class Installed(string downloadedCode) : IMsiInstallerQuery
    {
        /// <summary>The package code written in the downloaded package.</summary>
        public string DownloadedCode { get; set; } = downloadedCode;

        public string? ProductProperty(Guid productCode, string property) => property switch
        {
            "VersionString" => "1.3.0.0",
            "PackageCode" => PackageCode,
            _ => null,
        };

        /// <summary>
        /// Returns DownloadedCode only when the file's bytes equal Package, and null for any other
        /// file.
        /// </summary>
        public string? PackageCodeOf(string msiPath) => File.ReadAllBytes(msiPath).SequenceEqual(Package) ? DownloadedCode : null;
    }
}
