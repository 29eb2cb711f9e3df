namespace IxveLor.Infrastructure.CloudSettings;

/// <summary>Status of one product in a bindings resolve answer.</summary>
public static class CloudSettingsBindingStatus
{
    public const string Bound = "Bound";
    public const string NotFound = "NotFound";
}

/// <summary>Status of one op in a batch answer.</summary>
public static class CloudSettingsOpStatus
{
    public const string Ok = "Ok";
    public const string Converged = "Converged";
    public const string Conflict = "Conflict";
    public const string ConvergedDuringForce = "ConvergedDuringForce";
}

/// <summary>Status of one space in a sync answer.</summary>
public static class CloudSettingsSpaceStatus
{
    public const string Unauthorized = "Unauthorized";
    public const string NotFound = "NotFound";
    public const string FeatureUnavailable = "feature_unavailable";
}
