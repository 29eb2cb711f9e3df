/*
 * Installs, updates, uninstalls and repairs MSI-packaged products, and detects them on this
 * machine. Install and update share one path: the release checksum is validated, the package
 * downloaded into a working folder, its SHA-256 compared, msiexec /i run, and the download deleted
 * whatever the outcome. Uninstall and repair first resolve a product code from the products
 * related to the upgrade code and from the request, then run msiexec /x or /fa; uninstall also
 * reconciles exit code 1605, or a product still listed, with what Windows Installer reports.
 * Detection uses registry entries from MsiRegistryDetector and msi.dll's related-product list.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using IxveLor.Infrastructure.Installation.Installers;
using IxveLor.Infrastructure.Installation.Models;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Installation.Msi;

/// <summary>
/// Install, update, uninstall and repair of products delivered as MSI packages: the package is
/// downloaded, its SHA-256 checked, and msiexec run on it. Windows only past the download.
/// </summary>
public class MsiInstallationService : IProductInstaller
{
    private readonly ILogger _logger;
    /// <summary>
    /// The default client allows a download to run up to 30 minutes.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Holds both the downloaded packages and the msiexec logs; by default a folder under the
    /// user's temp path.
    /// </summary>
    private readonly string _downloadDirectory;

    public MsiInstallationService(ILogger logger, HttpClient? http = null, string? downloadDirectory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _downloadDirectory = downloadDirectory ?? Path.Combine(Path.GetTempPath(), "IxveLor", "msi");
    }

    /// <summary>Run msiexec without any window (<c>/qn</c>) instead of its basic progress UI (<c>/qb</c>).</summary>
    public bool SilentMode { get; set; }

    public DistributionType SupportedType => DistributionType.Installer;

    public Task<MsiOperationResult> InstallAsync(MsiInstallRequest request, IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
        => InstallPackageAsync(request, progress, ct);

    public Task<MsiOperationResult> UpdateAsync(MsiUpdateRequest request, IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        _logger.Info($"MSI update of {request.ProductSlug}: {request.CurrentVersion ?? "?"} -> {request.Version}");
        // An update is the same /i run of the new package; the request's current version is only
        // logged, with "?" when unknown.
        return InstallPackageAsync(request, progress, ct);
    }

    public async Task<MsiOperationResult> UninstallAsync(MsiUninstallRequest request, IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var choice = ResolveProductCode(request);
        // Refused when several installed versions share the upgrade code; uninstall will not guess
        // which one to remove.
        if (choice.IsRefused)
        {
            return MsiOperationResult.Failure("UPGRADE_VERSION_CONFLICT",
                $"Several installed versions share the upgrade code: {string.Join(", ", choice.AmbiguousVersions!)}");
        }

        if (choice.ProductCode is not { } code) return MsiOperationResult.Failure("UPGRADE_NOT_FOUND", "Product code unknown");
        // msiexec reports no progress of its own, so the stage jumps to 50 and then to 100 once it
        // exits.
        Report(progress, InstallStage.Installing, 50, "msiexec /x");
        var result = await RunMsiexecAsync($"/x {Braced(code)}", request.ProductSlug, ct).ConfigureAwait(false);
        // 1605: the product is not installed; when the registry agrees, the uninstall has nothing left to do.
        if (!result.IsSuccess && result.MsiExitCode == MsiExitCodes.UnknownProduct &&
            MsiProductCodeResolver.On1605(RegistryShows(code), choice.From == MsiProductCodeResolver.Source.Registry)
                != MsiProductCodeResolver.NotInstalledVerdict.NotRemoved)
        {
            // 1605 becomes success, keeping that exit code and the product code, unless the
            // resolver rules the product not removed, given whether the registry still shows it
            // and whether the code came from the registry.
            result = MsiOperationResult.Success(MsiExitCodes.UnknownProduct, code);
        }
        else if (result.IsSuccess && !MsiProductCodeResolver.UninstallTookEffect(RegistryShows(code)))
        {
            // A success exit code is not enough: while Windows Installer still reports a version
            // for the code, the uninstall fails, keeping msiexec's exit code.
            result = MsiOperationResult.Failure(MsiUninstallErrorText.StillRegisteredErrorCode,
                "Windows Installer still lists the product after the uninstall", result.MsiExitCode);
        }

        Report(progress, InstallStage.Completed, 100, string.Empty);
        return result;
    }

    public async Task<MsiOperationResult> RepairAsync(MsiRepairRequest request, IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var choice = ResolveProductCode(request);
        // Repair runs only with a resolved product code; /fa forces every file of the product to
        // be reinstalled.
        if (choice.ProductCode is not { } code) return MsiOperationResult.Failure("UPGRADE_NOT_FOUND", "Product code unknown");
        Report(progress, InstallStage.Installing, 50, "msiexec /fa");
        var result = await RunMsiexecAsync($"/fa {Braced(code)}", request.ProductSlug, ct).ConfigureAwait(false);
        Report(progress, InstallStage.Completed, 100, string.Empty);
        return result;
    }

    /// <summary>
    /// Checks the installed files against the <c>manifest.json</c> file list in the install
    /// folder; null when the product or its list is not found.
    /// </summary>
    public async Task<MsiIntegrityResult?> VerifyIntegrityAsync(string productSlug)
    {
        // The install folder comes from the same slug match that DetectInstallationAsync uses; no
        // match or no folder yields null, not an empty result.
        var location = FindInstalled(productSlug)?.InstallLocation;
        if (string.IsNullOrWhiteSpace(location)) return null;
        var manifestPath = Path.Combine(location, "manifest.json");
        if (!File.Exists(manifestPath)) return null;

        // Malformed JSON throws out of this method; a manifest without a files array returns null.
        using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(manifestPath).ConfigureAwait(false));
        if (!doc.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array) return null;
        var corrupted = new List<string>();
        var total = 0;
        foreach (var file in files.EnumerateArray())
        {
            var rel = file.TryGetProperty("path", out var p) ? p.GetString() : null;
            // Entries without a path are skipped and not counted in the total.
            if (string.IsNullOrWhiteSpace(rel)) continue;
            total++;
            // A path that ResolveInside cannot place inside the install folder counts as
            // corrupted, as does a missing file.
            var full = ArchiveEntryPath.ResolveInside(location, rel);
            var expected = file.TryGetProperty("sha256", out var h) ? h.GetString() : null;
            // Without a sha256 only existence is checked; a hash present but not valid hex never
            // matches, so that file counts as corrupted. Example: three entries, one without a
            // path, one missing: total 2, corrupted 1.
            if (full is null || !File.Exists(full) || (expected is not null && !ChecksumGuard.Matches(full, expected)))
            {
                corrupted.Add(rel);
            }
        }

        return new MsiIntegrityResult { TotalFiles = total, CorruptedFiles = corrupted };
    }

    public Task<LocalInstallation?> DetectInstallationAsync(string productSlug, CancellationToken ct = default)
    {
        var found = FindInstalled(productSlug);
        // This path leaves UpgradeCode unset; only DetectAsync fills it.
        return Task.FromResult(found is null ? null : new LocalInstallation
        {
            ProductSlug = productSlug,
            Version = found.DisplayVersion,
            DistributionType = DistributionType.Installer,
            InstallPath = found.InstallLocation,
            ProductCode = found.ProductCode,
        });
    }

    /// <summary>
    /// The installed MSI product: by the products Windows Installer lists under
    /// <paramref name="upgradeCode"/>, else by the slug in the Uninstall keys; null when none.
    /// </summary>
    public async Task<LocalInstallation?> DetectAsync(string productSlug, Guid? upgradeCode, CancellationToken ct = default)
    {
        // Products related to the upgrade code take priority; with none, or off Windows, detection
        // falls back to the slug match.
        if (upgradeCode is { } upgrade && RelatedProducts(upgrade) is { Count: > 0 } codes)
        {
            // The registry entry adds display version and folder; without one, the version is read
            // from Windows Installer for the first related code and the folder stays empty.
            var registered = new MsiRegistryDetector(_logger).FindAllIxveLorProducts().FirstOrDefault(p => codes.Contains(p.ProductCode));
            return new LocalInstallation
            {
                ProductSlug = productSlug,
                Version = registered?.DisplayVersion ?? new Integrity.MsiInstallerQuery().ProductProperty(codes[0], "VersionString"),
                DistributionType = DistributionType.Installer,
                InstallPath = registered?.InstallLocation ?? string.Empty,
                UpgradeCode = upgrade,
                ProductCode = registered?.ProductCode ?? codes[0],
            };
        }

        return await DetectInstallationAsync(productSlug, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches the display name or the last folder of the install location, trailing separators
    /// trimmed, so a location ending in "\Tools\Foo\" matches "Foo". Each call rescans, and the
    /// first match wins.
    /// </summary>
    private MsiRegistryInfo? FindInstalled(string productSlug) =>
        new MsiRegistryDetector(_logger).FindAllIxveLorProducts().FirstOrDefault(p =>
            string.Equals(p.DisplayName, productSlug, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetFileName(p.InstallLocation.TrimEnd('\\', '/')), productSlug, StringComparison.OrdinalIgnoreCase));

    private async Task<MsiOperationResult> InstallPackageAsync(MsiInstallRequest request, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var normalized = ChecksumGuard.Normalize(request.Checksum);
        // A release without a valid checksum fails before anything is downloaded, under the same
        // code as a mismatch.
        if (!ChecksumGuard.IsValidSha256Hex(normalized))
        {
            return MsiOperationResult.Failure(LocalInstallErrorCodes.HashMismatch, "The release carries no valid SHA-256 checksum");
        }

        Directory.CreateDirectory(_downloadDirectory);
        // GetFileName strips any directories from the requested name, so the package stays in the
        // download folder; a blank name becomes the slug plus ".msi".
        var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(request.FileName) ? request.ProductSlug + ".msi" : request.FileName);
        var package = Path.Combine(_downloadDirectory, fileName);
        try
        {
            Report(progress, InstallStage.Downloading, 20, fileName);
            await BundleDownload.ToFileAsync(_http, request.DownloadUrl, package, ct).ConfigureAwait(false);
            Report(progress, InstallStage.Verifying, 60, fileName);
            // The hash is compared before msiexec ever sees the file, so a mismatched package is
            // never run.
            if (!ChecksumGuard.Matches(package, normalized))
            {
                return MsiOperationResult.Failure(LocalInstallErrorCodes.HashMismatch, "The downloaded package does not match its checksum");
            }

            Report(progress, InstallStage.Installing, 85, fileName);
            var result = await RunMsiexecAsync($"/i \"{package}\"", request.ProductSlug, ct).ConfigureAwait(false);
            Report(progress, InstallStage.Completed, 100, string.Empty);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation during download or while waiting for msiexec ends up here.
            return MsiOperationResult.Failure(LocalInstallErrorCodes.Cancelled, "Cancelled");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            _logger.Warning($"MSI download failed for {request.ProductSlug}: {ex.Message}");
            return MsiOperationResult.Failure(LocalInstallErrorCodes.DownloadFailed, ex.Message);
        }
        finally
        {
            // The package is deleted on every outcome, success included; a delete that fails is
            // ignored so it cannot replace the result.
            try { File.Delete(package); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private async Task<MsiOperationResult> RunMsiexecAsync(string action, string slug, CancellationToken ct)
    {
        // Each run gets its own verbose log named by slug and UTC time to the second; logs are not
        // deleted, and a failure message points to its log.
        var log = Path.Combine(_downloadDirectory, $"{slug}-{DateTime.UtcNow:yyyyMMddHHmmss}.log");
        Directory.CreateDirectory(_downloadDirectory);
        // Example for an install: the action, then /qb (or /qn when silent), /norestart and /l*v
        // with the quoted log path.
        var args = $"{action} {(SilentMode ? "/qn" : "/qb")} /norestart /l*v \"{log}\"";
        _logger.Info($"msiexec {args}");
        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo("msiexec", args) { UseShellExecute = false })
                      ?? throw new InvalidOperationException("msiexec did not start");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return MsiOperationResult.Failure(LocalInstallErrorCodes.Install, "msiexec could not start: " + ex.Message);
        }

        using (process)
        {
            // Cancelling ends only the wait, by throwing OperationCanceledException; the msiexec
            // process keeps running.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            var code = process.ExitCode;
            _logger.Info($"msiexec exit code {code}");
            // A success exit code or either restart code counts as success; any other code becomes
            // a failure named after it, e.g. MSI_ERR_1603.
            return code is MsiExitCodes.Success or MsiExitCodes.RestartRequired or MsiExitCodes.RebootInitiated
                ? MsiOperationResult.Success(code)
                : MsiOperationResult.Failure("MSI_ERR_" + code, $"msiexec exit code {code} (log: {log})", code);
        }
    }

    private MsiProductCodeResolver.Choice ResolveProductCode(MsiProductRequest request)
    {
        // Candidates come only from the upgrade code; without one the list is empty and the
        // resolver works from the request's product code alone.
        var installed = request.UpgradeCode is { } upgrade
            ? RelatedProducts(upgrade).Select(code => new MsiRegistryInfo
            {
                ProductCode = code,
                DisplayVersion = OperatingSystem.IsWindows() ? new Integrity.MsiInstallerQuery().ProductProperty(code, "VersionString") : null,
            }).ToList()
            : new List<MsiRegistryInfo>();
        return MsiProductCodeResolver.Choose(installed, null, request.ProductCode);
    }

    /// <summary>
    /// A product counts as listed while Windows Installer returns its VersionString; off Windows
    /// this is always false.
    /// </summary>
    private static bool RegistryShows(Guid productCode) =>
        OperatingSystem.IsWindows() && new Integrity.MsiInstallerQuery().ProductProperty(productCode, "VersionString") is not null;

    /// <summary>
    /// Upper-case GUID in braces, the form msiexec and msi.dll take for product and upgrade codes.
    /// </summary>
    private static string Braced(Guid code) => "{" + code.ToString().ToUpperInvariant() + "}";

    private static void Report(IProgress<InstallProgress>? progress, InstallStage stage, double percent, string message) =>
        progress?.Report(new InstallProgress { Stage = stage, Percent = percent, Message = message });

    [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiEnumRelatedProductsW(string upgradeCode, uint reserved, uint index, StringBuilder productCode);

    /// <summary>Product codes installed under an upgrade code (msi.dll); none off Windows.</summary>
    private static List<Guid> RelatedProducts(Guid upgradeCode)
    {
        var codes = new List<Guid>();
        if (!OperatingSystem.IsWindows()) return codes;
        for (uint i = 0; ; i++)
        {
            // 39 characters hold a braced GUID (38) plus the terminator.
            var buffer = new StringBuilder(39);
            // Enumeration runs from index 0 until msi.dll returns nonzero, which ends the list or
            // any error; entries that do not parse are skipped without stopping it.
            if (MsiEnumRelatedProductsW(Braced(upgradeCode), 0, i, buffer) != 0) break;
            if (Guid.TryParse(buffer.ToString(), out var code)) codes.Add(code);
        }

        return codes;
    }
}
