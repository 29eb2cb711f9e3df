/*
 * Adds a higher plan to a feature's linked plans, working from a fresh feature list. RunAsync
 * loads the features, finds the one with the given code, and passes its linked plans plus the
 * higher plan to the sync delegate. The result reports success, a vanished feature, or a failure
 * message, and passes on any warnings the sync returned.
 */
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public sealed record TierGapEnableResult(
    bool Done,
    bool FeatureGone,
    string? FailureMessage,
    IReadOnlyList<PlanFeatureWarningDto> Warnings);

public static class PlanTierGapEnable
{
    public static async Task<TierGapEnableResult> RunAsync(
        string featureCode,
        Guid higherPlanId,
        Func<Task<DeveloperResult<List<ProductFeatureDto>>>> fetchFreshFeatures,
        Func<Guid, SyncFeaturePlansRequest, Task<DeveloperResult<SyncFeaturePlansResult>>> sync)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featureCode);
        ArgumentNullException.ThrowIfNull(fetchFreshFeatures);
        ArgumentNullException.ThrowIfNull(sync);

        var fetch = await fetchFreshFeatures().ConfigureAwait(false);
        if (!fetch.IsSuccess || fetch.Data is null)
        {
            // A failed load, or a success with no data, yields the result's message, then its
            // code, then a fallback text.
            return new TierGapEnableResult(false, false, fetch.ErrorMessage ?? fetch.ErrorCode ?? ProblemMessages.CouldNotLoadFeatures, Array.Empty<PlanFeatureWarningDto>());
        }

        var feature = fetch.Data.FirstOrDefault(f => string.Equals(f.Code, featureCode, StringComparison.Ordinal));
        if (feature is null)
        {
            // A feature no longer in the list is reported through FeatureGone with no message, not
            // as a failure.
            return new TierGapEnableResult(false, true, null, Array.Empty<PlanFeatureWarningDto>());
        }

        // SyncFeaturePlans replaces the full planId list, so include the warning's
        // higher plan in the recommended full set.
        var planIds = (feature.LinkedPlanIds ?? new List<Guid>()).Append(higherPlanId).Distinct().ToList();
        var result = await sync(feature.FeatureId, new SyncFeaturePlansRequest { PlanIds = planIds })
            .ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // Sync failures use the same message fallback order as a failed load.
            return new TierGapEnableResult(false, false, result.ErrorMessage ?? result.ErrorCode ?? ProblemMessages.CouldNotLoadFeatures, Array.Empty<PlanFeatureWarningDto>());
        }

        // On success, returns the sync's warnings, or none when Data is null.
        return new TierGapEnableResult(true, false, null, result.Data?.Warnings ?? Array.Empty<PlanFeatureWarningDto>());
    }
}
