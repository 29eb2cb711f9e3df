/*
 * Immutable record describing one installed bundle: its folder and path, display metadata,
 * optional product and upgrade GUIDs, and its component entries. It also carries state flags and
 * the manifest outcome, where ManifestError holds the failure text when HasValidManifest is false.
 */
using System;
using System.Collections.Generic;

namespace IxveLor.AutoCAD.Plugin.BundleManagement;

public record BundleInfo
{
    public required string BundleFolderName { get; init; }
    public required string BundlePath { get; init; }
    public required string DisplayName { get; init; }
    public string? Description { get; init; }
    public string? Author { get; init; }
    public string? AuthorUrl { get; init; }
    public string? Version { get; init; }
    public Guid? ProductCode { get; init; }
    public Guid? UpgradeCode { get; init; }
    /// <summary>
    /// Starts as an empty array, so a bundle with no parsed components still enumerates safely.
    /// </summary>
    public IReadOnlyList<BundleComponentEntry> Components { get; init; } = Array.Empty<BundleComponentEntry>();
    public bool IsAutoloadEnabled { get; init; }
    public bool IsLoaded { get; init; }
    public bool IsIxvelorPlugin { get; init; }
    public bool IsSelfBundle { get; init; }
    public DateTime? InstalledAt { get; init; }
    public bool HasValidManifest { get; init; }
    public string? ManifestError { get; init; }
}
