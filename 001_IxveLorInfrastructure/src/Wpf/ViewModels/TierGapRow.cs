namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// One tiering gap for plan compare: a feature included on a SMALLER plan but not on a LARGER one.
/// </summary>
public sealed record TierGapRow(
    string FeatureCode,
    string FeatureName,
    string LowerPlanCode,
    string LowerPlanName,
    string HigherPlanCode,
    string HigherPlanName);
