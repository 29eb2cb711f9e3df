namespace Syberio.Commands.User.Services;

/// <summary>
/// Outcome of a single bundle removal. Immutable.
/// </summary>
public sealed class StaleBundleRemovalOutcome
{
    /// <summary>
    /// Required, so every outcome names the bundle path it refers to, even on failure.
    /// </summary>
    public required string BundlePath { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
}
