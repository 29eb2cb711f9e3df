namespace IxveLor.Infrastructure.Installation.Msi;

/// <summary>
/// Result of extracting metadata from an MSI installer file.
/// </summary>
public record MsiMetadataResult
{
    /// <summary>
    /// Whether the MSI was opened and queried successfully.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// The UpgradeCode property from the MSI Property table.
    /// Constant across all versions of the same product; used for MajorUpgrade logic.
    /// </summary>
    public Guid? UpgradeCode { get; init; }

    /// <summary>
    /// The MSI ProductCode property. Changes for each version (major upgrade).
    /// </summary>
    public Guid? ProductCode { get; init; }

    /// <summary>
    /// The ProductVersion property (e.g., "2026.2679.11001").
    /// </summary>
    public string? ProductVersion { get; init; }

    /// <summary>
    /// The ProductName property.
    /// </summary>
    public string? ProductName { get; init; }

    /// <summary>
    /// The Manufacturer property.
    /// </summary>
    public string? Manufacturer { get; init; }

    /// <summary>
    /// Non-fatal warning, e.g., "UpgradeCode missing".
    /// </summary>
    public string? Warning { get; init; }

    /// <summary>
    /// Error message if the MSI could not be read.
    /// </summary>
    public string? Error { get; init; }
}
