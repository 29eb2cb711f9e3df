using IxveLor.Infrastructure.ApiClient;

namespace Syberio.Commands.User;

/// <summary>Shapes for the Home's two strips. Pure — the chrome reads them, so the rules live here.</summary>
public static class HomeStrips
{
    /// <summary>The chips show at most this many products; a farm bigger than that is the Catalogue's job.</summary>
    public const int ChipLimit = 8;

    /// <summary>The newest shelf's width.</summary>
    public const int NewestCount = 3;

    /// <summary>What the chips show: unknown, up to date, or an update waiting.</summary>
    public static OwnChips Chips(
        IReadOnlyCollection<InstalledProductDto> installed,
        IReadOnlyCollection<ProductUpdateDto>? updates)
    {
        // Installed must be given even when empty; updates may be null to mean not known.
        ArgumentNullException.ThrowIfNull(installed);

        // Several updates for one product keep only the first seen version; without the grouping
        // ToDictionary would throw on a duplicate id.
        var next = updates?.GroupBy(u => u.ProductId).ToDictionary(g => g.Key, g => g.First().AvailableVersion);
        // Duplicate installs of one product collapse to the first, so Total counts distinct
        // products, not rows.
        var ordered = installed.GroupBy(p => p.ProductId).Select(g => g.First())
            .OrderBy(p => p.ProductName, StringComparer.CurrentCultureIgnoreCase).ToList();

        // A null update list marks every chip Unknown; an empty one marks them all UpToDate. Ten
        // products show eight chips with Total 10.
        var chips = ordered.Take(ChipLimit).Select(p => next is null
                ? new OwnChip(p.ProductId, p.ProductName, p.IconUrl, p.InstalledVersion, OwnChipState.Unknown, null, p.License?.PlanTier)
                : next.TryGetValue(p.ProductId, out var version)
                    ? new OwnChip(p.ProductId, p.ProductName, p.IconUrl, p.InstalledVersion, OwnChipState.UpdateAvailable, version, p.License?.PlanTier)
                    : new OwnChip(p.ProductId, p.ProductName, p.IconUrl, p.InstalledVersion, OwnChipState.UpToDate, null, p.License?.PlanTier))
            .ToList();

        // Total is taken before the limit, so it differs from the chip count exactly when products
        // were cut off.
        return new OwnChips(chips, ordered.Count);
    }

    /// <summary>The newest shelf's query: brand-new marketplace entries, sorted by created desc.</summary>
    public static ProductFilter NewestFilter() => new() { SortBy = "created", SortDescending = true, PageSize = NewestCount };

    /// <param name="NextVersion">Set exactly when State is UpdateAvailable.</param>
    public sealed record OwnChip(Guid ProductId, string Name, string? IconUrl, string Version, OwnChipState State, string? NextVersion, string? PlanTier = null);

    /// <param name="Chips">The shown prefix of the name order.</param>
    /// <param name="Total">The count of distinct installed products; the link appears only when it differs from the chips shown.</param>
    public sealed record OwnChips(IReadOnlyList<OwnChip> Chips, int Total);
}
