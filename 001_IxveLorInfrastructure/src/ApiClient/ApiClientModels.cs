using System.Net;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Response from /api/v2/products/updates - includes installationId for uninstall identification.
/// </summary>
public class ProductUpdateDto
{
    /// <summary>
    /// This is the identifier an uninstall request targets, distinct from ProductId, which stays
    /// the same across installations.
    /// </summary>
    [JsonPropertyName("installationId")]
    public Guid InstallationId { get; set; }

    [JsonPropertyName("productId")]
    public Guid ProductId { get; set; }

    [JsonPropertyName("productName")]
    public string ProductName { get; set; } = string.Empty;

    [JsonPropertyName("productSlug")]
    public string ProductSlug { get; set; } = string.Empty;

    [JsonPropertyName("iconUrl")]
    public string? IconUrl { get; set; }

    [JsonPropertyName("currentVersion")]
    public string CurrentVersion { get; set; } = string.Empty;

    [JsonPropertyName("availableVersion")]
    public string AvailableVersion { get; set; } = string.Empty;

    [JsonPropertyName("currentReleaseId")]
    public Guid CurrentReleaseId { get; set; }

    [JsonPropertyName("availableReleaseId")]
    public Guid AvailableReleaseId { get; set; }

    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }

    /// <summary>
    /// Null when the server omits it. Unspecified-kind values from the wire are not converted to
    /// local time.
    /// </summary>
    [JsonPropertyName("publishedAt")]
    public DateTime? PublishedAt { get; set; }

    /// <summary>
    /// Null means the size is unknown, not zero bytes.
    /// </summary>
    [JsonPropertyName("fileSize")]
    public long? FileSize { get; set; }

    [JsonPropertyName("distributionType")]
    public string? DistributionType { get; set; }
}

public class ProductStatusDto
{
    [JsonPropertyName("isInstalled")]
    public bool IsInstalled { get; set; }

    /// <summary>
    /// Expected to be present only when IsInstalled is true; the type does not enforce this.
    /// </summary>
    [JsonPropertyName("installationId")]
    public Guid? InstallationId { get; set; }

    [JsonPropertyName("installedVersion")]
    public string? InstalledVersion { get; set; }

    /// <summary>
    /// True when the server has a newer version of the product available than the
    /// installed version.
    /// </summary>
    [JsonPropertyName("hasUpdate")]
    public bool HasUpdate { get; set; }

    /// <summary>
    /// True when the installed version is strictly newer than the newest PUBLISHED
    /// release on the server. Callers must not offer a downgrade in this case.
    /// Null when the server does not send this field.
    /// </summary>
    [JsonPropertyName("installedNewerThanPublished")]
    public bool? InstalledNewerThanPublished { get; set; }

    [JsonPropertyName("availableVersion")]
    public string? AvailableVersion { get; set; }

    [JsonPropertyName("availableReleaseId")]
    public Guid? AvailableReleaseId { get; set; }

    [JsonPropertyName("hasLicense")]
    public bool HasLicense { get; set; }

    [JsonPropertyName("planTier")]
    public string? PlanTier { get; set; }

    /// <summary>
    /// Days remaining in the caller's trial for this product, or null when there
    /// is no trial.
    /// </summary>
    [JsonPropertyName("trialDaysRemaining")]
    public int? TrialDaysRemaining { get; set; }

    [JsonPropertyName("canStartTrial")]
    public bool CanStartTrial { get; set; }

    [JsonPropertyName("hasActiveTrial")]
    public bool HasActiveTrial { get; set; }

    [JsonPropertyName("trialState")]
    public string? TrialState { get; set; }

    [JsonPropertyName("distributionType")]
    public string? DistributionType { get; set; }

    [JsonPropertyName("upgradeCode")]
    public Guid? UpgradeCode { get; set; }

    [JsonPropertyName("productCode")]
    public Guid? ProductCode { get; set; }
}

public class LicenseInfoDto
{
    [JsonPropertyName("licenseId")]
    public Guid LicenseId { get; set; }

    [JsonPropertyName("productName")]
    public string ProductName { get; set; } = string.Empty;

    [JsonPropertyName("planTier")]
    public string PlanTier { get; set; } = string.Empty;

    [JsonPropertyName("billingModel")]
    public string BillingModel { get; set; } = string.Empty;

    [JsonPropertyName("expiresAt")]
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// IsExpired and DaysRemaining come from the server as they are and are not recomputed from
    /// ExpiresAt on the client.
    /// </summary>
    [JsonPropertyName("isExpired")]
    public bool IsExpired { get; set; }

    [JsonPropertyName("daysRemaining")]
    public int? DaysRemaining { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// A missing field deserialises as zero seats.
    /// </summary>
    [JsonPropertyName("maxSeats")]
    public int MaxSeats { get; set; }

    [JsonPropertyName("isTrial")]
    public bool IsTrial { get; set; }

    [JsonPropertyName("trialExpiresAt")]
    public DateTime? TrialExpiresAt { get; set; }

    [JsonPropertyName("trialDaysRemaining")]
    public int? TrialDaysRemaining { get; set; }

    /// <summary>
    /// True while the license's maintenance window covers "now".
    /// Independent of <see cref="IsExpired"/> (the runtime-access end date).
    /// </summary>
    [JsonPropertyName("isMaintenanceActive")]
    public bool IsMaintenanceActive { get; set; }

    /// <summary>
    /// The license's maintenance/support window end, or null when there is no
    /// maintenance window. Distinct from <see cref="ExpiresAt"/> (the
    /// runtime-access window).
    /// </summary>
    [JsonPropertyName("maintenanceExpiresAt")]
    public DateTime? MaintenanceExpiresAt { get; set; }

    /// <summary>Days until <see cref="MaintenanceExpiresAt"/>; null when maintenance never expires.</summary>
    [JsonPropertyName("maintenanceDaysRemaining")]
    public int? MaintenanceDaysRemaining { get; set; }
}

public class MachineDto
{
    [JsonPropertyName("machineId")]
    public Guid MachineId { get; set; }

    [JsonPropertyName("machineName")]
    public string? MachineName { get; set; }

    [JsonPropertyName("operatingSystem")]
    public string? OperatingSystem { get; set; }

    /// <summary>
    /// This is never null after construction, but it may be empty if the server omits it.
    /// </summary>
    [JsonPropertyName("hardwareFingerprint")]
    public string HardwareFingerprint { get; set; } = string.Empty;

    [JsonPropertyName("registeredAt")]
    public DateTime RegisteredAt { get; set; }

    [JsonPropertyName("lastSeenAt")]
    public DateTime? LastSeenAt { get; set; }

    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }
}

public class DownloadInfoDto
{
    [JsonPropertyName("downloadId")]
    public Guid DownloadId { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// This is not nullable, so a missing size reads as zero.
    /// </summary>
    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("checksum")]
    public string? Checksum { get; set; }

    /// <summary>
    /// This is not nullable, so an absent field becomes DateTime.MinValue rather than null.
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Wire field per API v2 spec. v2.1+ can ignore (server constant per artifact type);
    /// v2.0 uses it to select between .msi / .zip / .crx3 installer paths.
    /// </summary>
    [JsonPropertyName("distributionType")]
    public string? DistributionType { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Hint only; gating is enforced server-side.
    /// </summary>
    [JsonPropertyName("targetPlatforms")]
    public List<string> TargetPlatforms { get; set; } = new() { "AutoCAD" };

    /// <summary>
    /// As with TargetPlatforms, the default applies only when the field is absent from the payload.
    /// </summary>
    [JsonPropertyName("supportedOS")]
    public List<string> SupportedOS { get; set; } = new() { "Win64" };

    [JsonPropertyName("postInstallAction")]
    public string? PostInstallAction { get; set; }

    [JsonPropertyName("netloadDllPath")]
    public string? NetloadDllPath { get; set; }

    [JsonPropertyName("bundleName")]
    public string? BundleName { get; set; }

    [JsonPropertyName("upgradeCode")]
    public Guid? UpgradeCode { get; set; }

    [JsonPropertyName("productCode")]
    public Guid? ProductCode { get; set; }

    [JsonPropertyName("companyName")]
    public string? CompanyName { get; set; }

    [JsonPropertyName("companyUrl")]
    public string? CompanyUrl { get; set; }

    [JsonPropertyName("companyEmail")]
    public string? CompanyEmail { get; set; }

    [JsonPropertyName("minAutoCADVersion")]
    public string? MinAutoCADVersion { get; set; }

    [JsonPropertyName("maxAutoCADVersion")]
    public string? MaxAutoCADVersion { get; set; }

    /// <summary>
    /// The default is true, so an omitted field means load on startup, while an omitted
    /// loadOnCommandInvocation means false.
    /// </summary>
    [JsonPropertyName("loadOnStartup")]
    public bool LoadOnStartup { get; set; } = true;

    [JsonPropertyName("loadOnCommandInvocation")]
    public bool LoadOnCommandInvocation { get; set; }

    /// <summary>
    /// Null here means the field was absent; callers must tell that apart from an empty list.
    /// </summary>
    [JsonPropertyName("targetRuntimes")]
    public List<Installation.Models.RuntimeTarget>? TargetRuntimes { get; set; }

    [JsonPropertyName("commands")]
    public List<string>? Commands { get; set; }

    [JsonPropertyName("productDescription")]
    public string? ProductDescription { get; set; }

    /// <summary>
    /// An absent channel deserialises as Stable, never as an empty string.
    /// </summary>
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "Stable";

    [JsonPropertyName("manifestSignatureUrl")]
    public string? ManifestSignatureUrl { get; set; }
}

public class InstallResultDto
{
    [JsonPropertyName("installationId")]
    public Guid InstallationId { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

public class InstallProductRequest
{
    [JsonPropertyName("releaseId")]
    public Guid ReleaseId { get; set; }

    [JsonPropertyName("machineId")]
    public Guid MachineId { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }
}

public class UpdateInstallationRequest
{
    [JsonPropertyName("installationId")]
    public Guid InstallationId { get; set; }

    [JsonPropertyName("newReleaseId")]
    public Guid NewReleaseId { get; set; }

    [JsonPropertyName("newVersion")]
    public string? NewVersion { get; set; }
}

public class RegisterMachineRequest
{
    /// <summary>V3 primary identity: salted SHA-256 hex of (fingerprintV3Raw + "|" + InstallId).</summary>
    [JsonPropertyName("machineIdentity")]
    public string? MachineIdentity { get; set; }

    [JsonPropertyName("hardwareFingerprint")]
    public string HardwareFingerprint { get; set; } = string.Empty;

    [JsonPropertyName("legacyHardwareFingerprint")]
    public string? LegacyHardwareFingerprint { get; set; }

    /// <summary>
    /// Sent as one string; its inner format is set by the code that builds this request.
    /// </summary>
    [JsonPropertyName("componentHashes")]
    public string? ComponentHashes { get; set; }

    [JsonPropertyName("legacyV2Fingerprint")]
    public string? LegacyV2Fingerprint { get; set; }

    [JsonPropertyName("machineName")]
    public string? MachineName { get; set; }

    [JsonPropertyName("operatingSystem")]
    public string? OperatingSystem { get; set; }
}

/// <summary>
/// Multipart part with in-memory bytes. Used when the caller already has bytes in hand
/// (e.g., a tiny METADATA.json from the v2.1 scanner) and doesn't want to write a file.
/// </summary>
public sealed class MultipartBytesPart
{
    /// <summary>
    /// Arguments are stored as given, with no null or empty checks. The array is held by reference,
    /// so changing it after construction changes what gets sent.
    /// </summary>
    public MultipartBytesPart(string name, string fileName, byte[] bytes, string contentType)
    {
        Name = name;
        FileName = fileName;
        Bytes = bytes;
        ContentType = contentType;
    }

    public string Name { get; }
    public string FileName { get; }
    public byte[] Bytes { get; }
    public string ContentType { get; }
}

/// <summary>
/// Progress-reporting <see cref="HttpContent"/> wrapper. Streams the inner stream
/// chunk-by-chunk and calls <see cref="IProgress{T}.Report"/> per chunk with bytes so far.
/// </summary>
internal sealed class ProgressStreamContent : HttpContent
{
    private readonly Stream _inner;
    private readonly IProgress<long> _progress;
    /// <summary>
    /// 81920 bytes is the largest multiple of 4096 that stays below the 85000-byte
    /// large-object-heap threshold, so the buffer is not placed on the large-object heap.
    /// </summary>
    private const int ChunkSize = 81920;

    public ProgressStreamContent(Stream inner, IProgress<long> progress)
    {
        _inner = inner;
        _progress = progress;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        if (_inner.CanSeek)
        {
            // Rewinds a seekable source so a resend of this content (for example after a redirect
            // or retry) uploads the whole body again rather than nothing from the end of the
            // stream. Non-seekable streams are read from wherever they stand and can only be sent
            // once.
            _inner.Position = 0;
        }

        var buffer = new byte[ChunkSize];
        long totalWritten = 0;
        int read;
        // Each pass reads at most ChunkSize bytes; a read of zero marks the end of the stream and
        // ends the loop. A short read is normal and does not mean the end.
        while ((read = await _inner.ReadAsync(buffer.AsMemory(0, ChunkSize)).ConfigureAwait(false)) > 0)
        {
            // Only the bytes actually read are written, so a stale tail left in the buffer from an
            // earlier larger read is never sent.
            await stream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            totalWritten += read;
            // Progress carries the running total, not the size of each chunk. With 200000 bytes
            // the reports are 81920, 163840 and then 200000, one per chunk written, so a
            // zero-length stream reports nothing.
            _progress.Report(totalWritten);
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        if (_inner.CanSeek)
        {
            // The reported length is the full stream length, not what remains past the current
            // position; this holds only because SerializeToStreamAsync rewinds to zero first.
            length = _inner.Length;
            return true;
        }

        // Returning false with no length makes HttpClient send the body with chunked transfer
        // encoding instead of a Content-Length header.
        length = -1;
        return false;
    }
}
