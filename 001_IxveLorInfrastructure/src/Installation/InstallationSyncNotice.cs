/*
 * Filters server sync results into notices: installations whose local and server versions differ,
 * and conflicts typed LocalOnly, compared case-insensitively. Null input gives an empty list.
 */
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Installation;

public static class InstallationSyncNotice
{
    public const string LocalOnly  = "LocalOnly";
    public const string ServerOnly = "ServerOnly";

    public static IReadOnlyList<SyncedInstallationDto> VersionDifferences(IEnumerable<SyncedInstallationDto>? synced)
    {
        if (synced is null) return Array.Empty<SyncedInstallationDto>();
        return synced.Where(s => Differs(s.LocalVersion, s.ServerVersion)).ToList();
    }

    public static IReadOnlyList<SyncConflictDto> Unregistered(IEnumerable<SyncConflictDto>? conflicts)
        => conflicts is null
            ? Array.Empty<SyncConflictDto>()
            : conflicts.Where(c => string.Equals(c.ConflictType, LocalOnly, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// A blank or missing value on either side counts as no difference. Otherwise versions compare
    /// trimmed and case-insensitively, so " 1.2 " equals "1.2".
    /// </summary>
    private static bool Differs(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
           && !string.IsNullOrWhiteSpace(right)
           && !string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}
