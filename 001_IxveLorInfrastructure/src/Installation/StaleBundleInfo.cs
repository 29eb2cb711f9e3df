namespace IxveLor.Infrastructure.Installation;

/// <summary>A bundle folder of ours found outside the place the panel keeps it.</summary>
public sealed record StaleBundleInfo(
    string BundlePath,
    StaleBundleKind Kind,
    string? DisplayName = null,
    string? Version = null);
