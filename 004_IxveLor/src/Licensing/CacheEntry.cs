/*
 * Holds cached feature keys, revoked key strings and the time they were cached; both lists default
 * to empty.
 */
namespace Licensing;

internal sealed class CacheEntry
{
    internal IReadOnlyList<IxveLor.SDK.IxveLorLicense.FeatureKey> FeatureKeys { get; set; } = Array.Empty<IxveLor.SDK.IxveLorLicense.FeatureKey>();

    internal IReadOnlyList<string> RevokedKeys { get; set; } = Array.Empty<string>();

    internal System.DateTime CachedAt { get; set; }
}
