namespace IxveLor.Infrastructure.ApiClient;

using IxveLor.Contracts.Licensing;

// The testable kernel behind the "you don't have the suite" banner, kept
// pure (no UI, no I/O) so it is covered end-to-end by the xUnit harness
// instead of living untested inside a WPF code-behind.
//
// Two decisions, kept separate from the data they read:
//
//   1. Is the banner asked-about / displayed at all? Only for a signed-in
//      user on a build that actually wires the pool-status client — the
//      unauthenticated client is a deliberate no-op (see ApiModule), and
//      asking it degrades to Unknown, which the caller already ignores;
//      skipping the ask outright is cleaner and matches the wiring.
//
//   2. Given a signed-in user, which view state is it:
//      Active -> nothing to sell (the suite days banner instead); None ->
//      the aspirational offer; Unknown (VTL unavailable / untrusted) ->
//      withhold, never guess. "Save 50% or more" is asserted ONLY by a
//      positive grant, so None is the one state that gets to ask.
public static class BundleBannerChoice
{
    // True only for a signed-in session on a build that wires the
    // pool-status client (so a LIVE answer is possible). Signed-out ->
    // no ask (None -> no banner); no status client (local-only / a
    // deployment that did not inject one) -> no ask, the caller's
    // existing no-op: the offer then surfaces only via the seeded
    // showWhenUnknown path, exactly as before this feature.
    public static bool ShouldAskStatus(bool signedIn, bool statusClientPresent)
        => signedIn && statusClientPresent;

    // Interprets a status answer. Signed-out always nets to None (no
    // account state to contradict -> the offer). Anything that is not a
    // confident success is Unknown. A confident success reads the
    // server's HasActiveSubscription (the pool aggregates per-period
    // status across the user's paid licenses — perpetual OR an active
    // VTL — so it never misses a pay-as-you-go subscriber).
    public static BundleSubscriptionState Interpret(
        bool signedIn,
        bool statusClientPresent,
        ApiResponse<PoolSubscriptionStatusDto>? status)
    {
        // Signed-out wins over every other input, including a null or failed status.
        if (!signedIn) return BundleSubscriptionState.None;
        if (!statusClientPresent || status is null || !status.IsSuccess)
            return BundleSubscriptionState.Unknown;

        // A successful response with no payload is still treated as unconfirmed rather than as
        // None.
        var data = status.Data;
        if (data is null) return BundleSubscriptionState.Unknown;
        return data.HasActiveSubscription
            ? BundleSubscriptionState.Active
            : BundleSubscriptionState.None;
    }

    // The "Your subscription" line shows only on a positive Active grant
    // — never asserted from an unknown status (no misleading "you have
    // it" when we could not confirm).
    public static bool ShouldShowOwned(BundleSubscriptionState state)
        => state == BundleSubscriptionState.Active;

    // The "Bundle & save" offer. Per the tightened contract this is
    // the signed-in ASPIRATIONAL surface, not universal: Active -> nothing
    // (already own it); None -> the offer (an aspiration, NOT a claim —
    // the caller still gates on the real HasSavings flag and the
    // positive-only intro copy); Unknown -> withhold (never guess) UNLESS
    // showWhenUnknown is set, which the `--seed-update-demo` support seam
    // uses to pin the offer deterministically for a harness/demo run
    // (the Update-banner seam already contains its own safety chord and
    // never ships a valid ed25519 signature — the same class of
    // controlled artificial surface, switched on only by that explicit
    // opt-in, never reachable by a genuine anonymous/unknown-auth user
    // in a real install).
    public static BundleOfferView? OfferFor(
        BundleSubscriptionState state,
        CatalogBundlesClientDto? bundles,
        bool showWhenUnknown)
    {
        // Active is checked first, so showWhenUnknown can never surface the offer to a user who
        // already owns the suite.
        if (state == BundleSubscriptionState.Active) return null;
        if (state == BundleSubscriptionState.Unknown && !showWhenUnknown) return null;

        // A null bundles DTO, null Items or an empty list all yield no offer.
        var b = bundles?.Items;
        if (b is null || b.Count == 0) return null;

        // Only the first bundle in the list is offered; any later bundles are ignored.
        var bundle = b[0];
        // Prefer the highest-ranked plan that actually has products; when
        // none has any, the offer lists no products.
        var products = bundle.Plans
            .Select(p => new { Plan = p, Rank = TierRank(p.PlanTier) })
            .OrderByDescending(x => x.Rank)
            .Where(x => x.Plan.Products.Count > 0)
            .Select(x => x.Plan)
            .FirstOrDefault()?.Products ?? [];

        // Honest lower bound only ("From €X / month"): the cheapest
        // published plan price, never implying a full suite.
        var planWithPrice = bundle.Plans
            .Where(p => p.MonthlyPrice.HasValue)
            .OrderBy(p => p.MonthlyPrice!.Value)
            .FirstOrDefault();

        // Blank or whitespace names are dropped, so the product list may be shorter than the
        // plan's product count, or empty.
        var names = products.Select(p => p.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        // The price comes from the cheapest priced plan, which need not be the plan whose products
        // are listed. Example: plans at 30 and 12 per month give 12 even if the 30 plan supplies
        // the names.
        return new BundleOfferView(bundle.Name, names, planWithPrice?.MonthlyPrice);
    }

    /// <summary>
    /// Case-sensitive parse: a tier string that differs only in case, or is null or unknown, ranks
    /// -1, below every parsed tier.
    /// </summary>
    private static int TierRank(string? planTier)
        => Enum.TryParse<PlanTier>(planTier, ignoreCase: false, out var t) ? (int)t : -1;
}

/// <summary>
/// Immutable view handed to the UI; Products is stored as given, not copied.
/// </summary>
public sealed class BundleOfferView
{
    public BundleOfferView(string name, IReadOnlyList<string> products, decimal? minMonthlyPrice)
    {
        Name = name;
        Products = products;
        MinMonthlyPrice = minMonthlyPrice;
    }

    public string Name { get; }
    public IReadOnlyList<string> Products { get; }

    // The cheapest published plan price across the bundle ("From €X /
    // month"). Null when the publisher published no bundle price — the
    // caller then renders the offer WITHOUT a "from" figure rather than
    // inventing one.
    public decimal? MinMonthlyPrice { get; }
}
