namespace Licensing;

internal static class FeatureParser
{
    /// <summary>Returns the granted features and a copy of the feature limits;
    /// an invalid record yields no features and no limits.</summary>
    internal static (string[] Features, Dictionary<string, int>? FeatureLimits) Normalize(LicenseRecord v)
    {
        // An invalid record grants nothing, whatever features or limits it carries.
        if (!v.IsValid) return ([], null);
        // A valid record with no features array still yields an empty array, never null.
        var features = v.Features ?? [];
        // The limits dictionary is copied, so callers can change the returned map without altering
        // the record it came from.
        var limits = v.FeatureLimits != null ? new Dictionary<string, int>(v.FeatureLimits) : null;
        return (features, limits);
    }
}
