/*
 * Turns the warnings carried on product plans into rows for a tier-gap banner. Build collects
 * every plan's warnings and keeps those with the two recognised codes and their required codes
 * present. It maps each kept warning into a row that pairs each code with a readable name. IsShown
 * tells the view whether any row survived.
 */
using System.Linq;
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public sealed record PlanTierGapBannerModel(
    IReadOnlyList<TierGapRow> Gaps,
    IReadOnlyList<TierMissingRow> Missing)
{
    /// <summary>
    /// Shared empty model returned when there are no warnings; its IsShown is false.
    /// </summary>
    public static PlanTierGapBannerModel None { get; } = new(Array.Empty<TierGapRow>(), Array.Empty<TierMissingRow>());

    public bool IsShown => Gaps.Count > 0 || Missing.Count > 0;
}

public static class PlanTierGapBanner
{
    public const string TierGapCode = "PLAN_FEATURE_TIER_GAP";
    public const string MissingLowerCode = "PLAN_TIER_MISSING_LOWER_FEATURES";

    public static PlanTierGapBannerModel Build(
        IEnumerable<ProductPlanDto>? plans,
        IEnumerable<ProductFeatureDto>? features)
    {
        // Materialised once so PlanName below searches the same plans; null input counts as no
        // plans.
        var planList = plans?.ToList() ?? new List<ProductPlanDto>();
        var warnings = planList
            .SelectMany(c => c.Warnings ?? new List<PlanFeatureWarningDto>())
            .OfType<PlanFeatureWarningDto>()
            .ToList();

        // This exit also covers null plans and plans whose Warnings list is null.
        if (warnings.Count == 0)
        {
            return PlanTierGapBannerModel.None;
        }

        // Warnings missing any of the three codes are dropped rather than shown with blanks;
        // Distinct then removes repeated rows by the row type's equality.
        var gaps = warnings
            .Where(c => c.Code == TierGapCode
                && !string.IsNullOrWhiteSpace(c.FeatureCode)
                && !string.IsNullOrWhiteSpace(c.LowerPlanCode)
                && !string.IsNullOrWhiteSpace(c.HigherPlanCode))
            .Select(c => new TierGapRow(
                c.FeatureCode!,
                FeatureName(c.FeatureCode!),
                c.LowerPlanCode!,
                PlanName(c.LowerPlanCode!),
                c.HigherPlanCode!,
                PlanName(c.HigherPlanCode!)))
            .Distinct()
            .ToList();

        // Unlike gaps, these rows need no feature code; they list the higher plan first and carry
        // the warning's Count.
        var missing = warnings
            .Where(c => c.Code == MissingLowerCode
                && !string.IsNullOrWhiteSpace(c.LowerPlanCode)
                && !string.IsNullOrWhiteSpace(c.HigherPlanCode))
            .Select(c => new TierMissingRow(
                c.HigherPlanCode!,
                PlanName(c.HigherPlanCode!),
                c.LowerPlanCode!,
                PlanName(c.LowerPlanCode!),
                c.Count))
            .Distinct()
            .ToList();

        return new PlanTierGapBannerModel(gaps, missing);

        // Falls back from DisplayName to Name to the raw code, matching codes ordinally and
        // case-sensitively. A plan "pro" with a blank DisplayName and Name "Pro" shows "Pro", and
        // an unknown code shows itself.
        string PlanName(string code)
        {
            var plan = planList.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.Ordinal));
            if (plan is null) return code;
            if (!string.IsNullOrWhiteSpace(plan.DisplayName)) return plan.DisplayName;
            return string.IsNullOrWhiteSpace(plan.Name) ? code : plan.Name;
        }

        string FeatureName(string featureCode)
        {
            // A null feature list, no match, or a blank name all fall back to the code.
            var feature = features?.FirstOrDefault(f => string.Equals(f.Code, featureCode, StringComparison.Ordinal));
            return feature is null || string.IsNullOrWhiteSpace(feature.Name) ? featureCode : feature.Name;
        }
    }
}
