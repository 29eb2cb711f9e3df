using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.SDK;

/// <summary>
/// High-level helpers for checking and gating individual license features.
/// Wraps <see cref="IxveLorLicense.HasFeature(string)"/>,
/// <see cref="IxveLorLicense.HasFeatureAsync(string, System.Threading.CancellationToken)"/>,
/// <see cref="IxveLorLicense.RequireFeature"/> and
/// <see cref="IxveLorLicense.RequireFeatureOrThrow"/>.
/// </summary>
public static class FeatureGuard
{
    /// <summary>
    /// True if the current license grants <paramref name="featureCode"/>.
    /// </summary>
    public static bool Has(string featureCode) => IxveLorLicense.HasFeature(featureCode);

    /// <inheritdoc cref="IxveLorLicense.HasFeatureAsync"/>
    public static Task<bool> HasAsync(string featureCode, CancellationToken ct = default) =>
        IxveLorLicense.HasFeatureAsync(featureCode, ct);

    /// <summary>
    /// Runs <paramref name="action"/> only if the license grants the feature.
    /// Otherwise runs <paramref name="onMissing"/> instead (default: no-op) and returns <c>false</c>.
    /// </summary>
    public static bool Require(string featureCode, Action action, Action? onMissing = null)
        => IxveLorLicense.RequireFeature(featureCode, action, onMissing);

    /// <summary>
    /// Like <see cref="Require"/> but throws <see cref="FeatureNotAvailableException"/>
    /// for plugins that prefer exceptions over fallback callbacks.
    /// </summary>
    public static void OrThrow(string featureCode, Action action)
        => IxveLorLicense.RequireFeatureOrThrow(featureCode, action);

    /// <inheritdoc cref="OrThrow(string, System.Action)"/>
    public static T OrThrow<T>(string featureCode, Func<T> action)
        => IxveLorLicense.RequireFeatureOrThrow(featureCode, action);
}
