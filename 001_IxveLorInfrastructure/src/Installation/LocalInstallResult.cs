using IxveLor.Infrastructure.Installation.Models;

namespace IxveLor.Infrastructure.Installation;

/// <summary>Outcome of a bundle install, update or uninstall run by <see cref="PluginInstaller"/>.</summary>
public sealed class LocalInstallResult
{
    public bool IsSuccess { get; private init; }
    public string? ErrorCode { get; private init; }
    public string? ErrorMessage { get; private init; }
    public LocalInstallData? Data { get; private init; }

    public static LocalInstallResult Success(LocalInstallData data) => new() { IsSuccess = true, Data = data };

    public static LocalInstallResult Failure(string? code, string? message) =>
        new() { IsSuccess = false, ErrorCode = code, ErrorMessage = message };
}

/// <summary>What a successful bundle operation left on disk.</summary>
public sealed class LocalInstallData
{
    public string? Version { get; init; }

    /// <summary>The bundle folder the operation worked on.</summary>
    public string InstallPath { get; init; } = string.Empty;

    public DistributionType DistributionType { get; init; } = DistributionType.Bundle;

    /// <summary>The release asks to be NETLOADed right away (<c>postInstallAction</c>).</summary>
    public bool CanNetload { get; init; }

    public string? NetloadDllPath { get; init; }

    /// <summary>The update found this release already in place and changed nothing.</summary>
    public bool AlreadyCurrent { get; init; }

    /// <summary>Uninstall: what entitled the removal.</summary>
    public RemovalBasis RemovalBasis { get; init; }

    /// <summary>Uninstall: how the bundle folder was found.</summary>
    public InstallationBundleReason BundleReason { get; init; }

    /// <summary>Uninstall: other copies of the product left on disk.</summary>
    public IReadOnlyList<string> OtherCopies { get; init; } = Array.Empty<string>();

    /// <summary>Uninstall: files that were busy and are queued for removal later.</summary>
    public IReadOnlyList<string> PendingDeletions { get; init; } = Array.Empty<string>();
}

/// <summary>What entitled an uninstall to remove a bundle folder.</summary>
public enum RemovalBasis
{
    Unknown,
    Record,
    SlugFolder,
    Proven,
    NothingOnDisk,
}

/// <summary>Answer to "is this folder part of a bundle we must not remove?".</summary>
public enum BundleDecision
{
    Unknown,
    Removable,
    PartOfBundle,
    CouldNotTell,
}

/// <summary>Error codes of local install operations.</summary>
public static class LocalInstallErrorCodes
{
    public const string Install = "GENERIC_ERROR";
    public const string Cancelled = "CANCELLED";
    public const string DownloadFailed = "DOWNLOAD_FAILED";
    public const string HashMismatch = "HASH_MISMATCH";
    public const string ArchiveBad = "ARCHIVE_BAD";
    public const string ManifestInvalid = "MANIFEST_INVALID";
    public const string UpgradeApplyFailed = "UPGRADE_APPLY_FAILED";
    public const string NotInstalled = "UPGRADE_NOT_FOUND";
    public const string Busy = "INSTALL_IN_PROGRESS";

    /// <summary>The folder belongs to a bundle; the part after "BUNDLE_REF_" is the removal basis token.</summary>
    public const string BundlePart = "BUNDLE_REF_PART_OF_BUNDLE";

    /// <summary>Whether the folder belongs to a bundle could not be told.</summary>
    public const string BundleFailure = "BUNDLE_REF_UNKNOWN";
}
