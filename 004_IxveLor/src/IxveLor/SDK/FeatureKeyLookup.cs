using IxveLor.Contracts.Licensing;

namespace IxveLor.SDK;

/// <summary>
/// Result of a feature key lookup.
/// </summary>
public readonly struct FeatureKeyLookup
{
    public FeatureKeyAvailability Availability { get; }

    /// <summary>
    /// Raw key material.
    /// </summary>
    public byte[]? Material { get; }

    /// <summary>
    /// Only the Found availability counts as found; Material may still be null, so check it
    /// separately.
    /// </summary>
    public bool Found => Availability == FeatureKeyAvailability.Found;

    /// <summary>
    /// Internal so that only the SDK builds lookups; the array is stored as given, not copied.
    /// </summary>
    internal FeatureKeyLookup(
        FeatureKeyAvailability availability,
        byte[]? material)
    {
        Availability = availability;
        Material = material;
    }
}
