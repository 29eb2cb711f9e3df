namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
///     The partner-portal product segments shown as filter chips: the catalog, the drafts, and
///     everything else.
///
///     Kept free of WPF dependencies so the segment predicate the Products view filters on is
///     unit-testable offline.
/// </summary>
public static class ProductSegments
{
    /// <summary>
    ///     The segment a product's backend status falls in. The match is case-sensitive; anything
    ///     outside the known lifecycle states (blank, unknown) is <see cref="ProductSegment.Unknown" />.
    /// </summary>
    public static ProductSegment Of(string? status)
    {
        // A null status matches no literal and lands in the default arm, so null, blank and
        // differently cased values all become Unknown.
        return status switch
        {
            "PUBLISHED" => ProductSegment.Catalog,
            "DRAFT" => ProductSegment.Drafts,
            "ARCHIVED" or "REJECTED" or "OFFLINE" or "NEEDS_CHANGES" or "PENDING_ACTIVATION" or "SUSPENDED_BY_PARTNER"
                => ProductSegment.Other,
            _ => ProductSegment.Unknown,
        };
    }

    /// <summary>
    ///     Whether a product carries a filter chip's segment (<c>null</c> = the ALL chip, always shown).
    ///     The OTHER chip also shows any product whose segment didn't resolve, so such a product does
    ///     not fall through every chip.
    /// </summary>
    public static bool IsShown(ProductSegment? selected, string? status)
    {
        if (!selected.HasValue)
            return true;
        var segment = ProductSegments.Of(status);
        // Every chip except OTHER needs an exact segment match, so Catalog and Drafts never show
        // Unknown products.
        if (selected.Value != ProductSegment.Other)
            return segment == selected.Value;
        // Under the OTHER chip, a resolved segment shows only if it is Other.
        if (segment != ProductSegment.Unknown)
            return segment == ProductSegment.Other;
        // An Unknown product reaches here only under the OTHER chip, which keeps it visible
        // somewhere besides ALL.
        return true;
    }
}
