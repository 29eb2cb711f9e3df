/*
 * Checks that a feature key lookup reports Found only when its availability is Available, not when
 * it is Pending or NotFound.
 */
using System.Reflection;
using IxveLor.Contracts.Licensing;
using IxveLor.SDK;
using Xunit;

namespace IxveLor.Tests.Contracts;

public class FeatureKeyLookupTests
{
    /// <summary>
    /// The constructor is non-public, so reflection builds a lookup from a chosen availability and
    /// key material.
    /// </summary>
    private static FeatureKeyLookup Lookup(FeatureKeyAvailability availability, byte[]? material) =>
        (FeatureKeyLookup)Activator.CreateInstance(typeof(FeatureKeyLookup),
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object?[] { availability, material }, null)!;

    [Fact]
    public void A_key_the_resolver_reports_available_counts_as_found()
    {
        // The resolver answers a hit with Available; the lookup tests for Found.
        Assert.True(Lookup(FeatureKeyAvailability.Available, new byte[] { 1 }).Found);
        Assert.False(Lookup(FeatureKeyAvailability.Pending, null).Found);
        Assert.False(Lookup(FeatureKeyAvailability.NotFound, null).Found);
    }
}
