namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// One row of the compare toolbar's Missing out panel: the count of features included on a smaller
/// plan but not on a larger one.
/// </summary>
public sealed record TierMissingRow(
    string HigherPlanCode,
    string HigherPlanName,
    string LowerPlanCode,
    string LowerPlanName,
    int Count);
