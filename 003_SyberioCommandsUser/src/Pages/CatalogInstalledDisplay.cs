/*
 * Turns installation records into a set of product ids that count as installed, then answers
 * per-product installed checks against that set. BuildInstalledIndex produces the set, which
 * IsInstalled and IsInstalledIncludingSessionLocal consume. The session-local variant also accepts
 * a flag for products found locally this session. An empty Guid never counts as installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User.Pages;

public static class CatalogInstalledDisplay
{
    /// <summary>
    /// The status is compared ordinally after lowercasing, so entries here must stay lowercase.
    /// </summary>
    private static readonly string[] ActiveInstallationStatuses = { "installed", "updating" };

    public static HashSet<Guid> BuildInstalledIndex(IEnumerable<InstalledProductDto>? installations)
    {
        var ids = new HashSet<Guid>();
        // A null input yields an empty set rather than null, so callers can look ids up directly.
        if (installations == null)
            return ids;

        foreach (var row in installations)
        {
            if (row == null || row.ProductId == Guid.Empty)
                continue;
            if (!IsActiveInstallation(row.Status))
                continue;
            ids.Add(row.ProductId);
        }

        return ids;
    }

    public static bool IsInstalled(HashSet<Guid>? installedProductIds, Guid productId) =>
        installedProductIds != null && productId != Guid.Empty && installedProductIds.Contains(productId);

    public static bool IsInstalledIncludingSessionLocal(
        HashSet<Guid>? installedProductIds,
        Guid productId,
        bool foundLocallyThisSession) =>
        IsInstalled(installedProductIds, productId) ||
        (productId != Guid.Empty && foundLocallyThisSession);

    private static bool IsActiveInstallation(string? status)
    {
        // A missing or empty status counts as active. Otherwise, "Updating" lowercases to
        // "updating" and matches, while "removed" is dropped.
        if (string.IsNullOrEmpty(status))
            return true;
        return ActiveInstallationStatuses.Contains(
            status.ToLowerInvariant(), StringComparer.Ordinal);
    }
}
