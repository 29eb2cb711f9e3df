using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Installation.Attempts;

/// <summary>One install/uninstall accounting record — the queued payload and the POST body.</summary>
public sealed class InstallAttemptReport
{
    /// <summary>Uppercase API enum name — install | repair | update | uninstall.</summary>
    [JsonPropertyName("operation")]
    public string Operation { get; set; } = InstallAttemptOperation.Install;

    /// <summary>The product's slug.</summary>
    [JsonPropertyName("productSlug")]
    public string ProductSlug  { get; set; } = string.Empty;
    /// <summary>
    /// Nullable so an attempt that never resolved a release is still recorded; System.Text.Json
    /// writes it as null rather than dropping the property.
    /// </summary>
    [JsonPropertyName("releaseId")]
    public Guid? ReleaseId     { get; set; }

    /// <summary>Uppercase API enum name — subscription | counted | unknown.</summary>
    [JsonPropertyName("distributionType")]
    public string? DistributionType { get; set; }

    /// <summary>Uppercase API enum name — success | failure | cancelled.</summary>
    [JsonPropertyName("outcome")]
    public string Outcome   { get; set; } = InstallAttemptOutcome.Success;
    /// <summary>
    /// Expected to hold only a value passed through InstallAttemptCodes.Normalize, so the server
    /// sees a closed set or OTHER.
    /// </summary>
    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }
    /// <summary>
    /// The raw installer exit code, kept beside the normalized ErrorCode; null when no installer
    /// ran.
    /// </summary>
    [JsonPropertyName("msiExitCode")]
    public int? MsiExitCode  { get; set; }

    /// <summary>Uppercase <c>RemovalBasis</c> enum name — what entitled the removal (uninstall rows).</summary>
    [JsonPropertyName("removalBasis")]
    public string? RemovalBasis { get; set; }

    /// <summary>Uppercase <c>BundleOtherReason</c> enum name — why the bundle is left on disk.</summary>
    [JsonPropertyName("bundleReason")]
    public string? BundleReason { get; set; }

    /// <summary>Sibling copies left on disk (uninstall rows).</summary>
    [JsonPropertyName("otherCopies")]
    public int? OtherCopies { get; set; }

    /// <summary>The install folder, aliased (see <see cref="InstallAttemptFolder.Alias(string?)"/>).</summary>
    [JsonPropertyName("targetFolder")]
    public string? TargetFolder { get; set; }

    /// <summary>UTC.</summary>
    [JsonPropertyName("startedAtUtc")]
    public DateTime StartedAtUtc  { get; set; }
    /// <summary>
    /// UTC, like StartedAtUtc; duration is FinishedAtUtc minus StartedAtUtc.
    /// </summary>
    [JsonPropertyName("finishedAtUtc")]
    public DateTime FinishedAtUtc { get; set; }

    /// <summary>The attempt's identity; also the queued file's name.</summary>
    [JsonPropertyName("attemptId")]
    public Guid AttemptId { get; set; }

    /// <summary>The machine's identity value.</summary>
    [JsonPropertyName("machineId")]
    public Guid MachineId { get; set; }
}
