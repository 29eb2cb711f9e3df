/*
 * Tests the SDK's static licence state by setting its private latestResult field through
 * reflection and resetting it in finally blocks, since that state is shared by the whole process.
 * It covers features and limits under valid and invalid verdicts, feature-key extraction from a
 * signed record, the rate limits on session starts and checks, initialisation with no panel
 * reachable, and the filter that cleans usage counts.
 */
using System.Reflection;
using IxveLor.Contracts.Licensing;
using IxveLor.SDK;
using IxveLor.SDK.Telemetry;
using Licensing;
using Xunit;

namespace IxveLor.Tests.SDK;

/// <summary>The SDK's public licence state: features and limits behind the verdict, rate limits, usage counts.</summary>
public class IxveLorLicenseTests
{
    /// <summary>
    /// Reaches the field by name, so renaming latestResult breaks every test that uses this helper.
    /// </summary>
    private static void SetVerdict(LicenseResult? result) =>
        typeof(IxveLorLicense).GetField("latestResult", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, result);

    [Fact]
    public void Features_limits_and_feature_keys_are_hidden_while_the_verdict_is_not_valid()
    {
        var limits = new Dictionary<string, int> { ["F.SEATS"] = 3 };
        try
        {
            SetVerdict(new LicenseResult { IsValid = true, Features = new[] { "F" }, FeatureLimits = limits });
            // Feature lookup ignores case: F is granted and f is found.
            Assert.True(IxveLorLicense.HasFeature("f"));
            Assert.Equal(3, IxveLorLicense.GetFeatureLimit("F", "SEATS"));
            // The limit is inclusive: a value of 3 passes and 4 fails.
            Assert.True(IxveLorLicense.CheckLimit("F", "SEATS", 3));
            Assert.False(IxveLorLicense.CheckLimit("F", "SEATS", 4));

            SetVerdict(new LicenseResult { IsValid = false, Features = new[] { "F" }, FeatureLimits = limits });
            Assert.False(IxveLorLicense.HasFeature("F"));
            Assert.False(IxveLorLicense.CheckLimit("F", "SEATS", 1));
            Assert.False(IxveLorLicense.RequireFeature("F", () => { }));
        }
        finally
        {
            // Cleared so later tests start with no verdict.
            SetVerdict(null);
        }

        // A signed record that is not valid grants neither features, limits nor keys.
        var record = new LicenseRecord
        {
            IsValid = false, Features = new[] { "F" }, FeatureLimits = limits,
            FeatureKeys = new List<FeatureKey> { new FeatureKey { Feature = "F", Kid = "k1", Material = "AQID" } },
        };
        Assert.Empty(FeatureParser.Normalize(record).Features);
        Assert.Null(FeatureParser.Normalize(record).FeatureLimits);
        Assert.Empty(IxveLorLicense.ExtractFeatureKeys(record));

        // A valid one releases keys only for granted features with readable material.
        record.IsValid = true;
        // G is not granted and k3's material cannot be read, so only k1 is released.
        record.FeatureKeys.Add(new FeatureKey { Feature = "G", Kid = "k2", Material = "AQID" });
        record.FeatureKeys.Add(new FeatureKey { Feature = "F", Kid = "k3", Material = "not base64!" });
        var key = Assert.Single(IxveLorLicense.ExtractFeatureKeys(record));
        // Key() gives the feature, Secret() the kid and Data() the decoded material.
        Assert.Equal(("F", "k1"), (key.Key(), key.Secret()));
        Assert.Equal(new byte[] { 1, 2, 3 }, key.Data());
    }

    [Fact]
    public void Session_starts_are_limited_to_five_a_minute_and_heartbeats_to_two_in_thirty_seconds()
    {
        // Rate limits are shared static state, so they are reset both before and after the test.
        RateLimits.ResetLimits();
        for (int i = 0; i < 5; i++)
        {
            // Before initialisation, each of the first five starts fails with SdkNotInitialized
            // but still counts towards the limit.
            Assert.Equal(LicenseErrorCodes.SdkNotInitialized, IxveLorLicense.StartSessionAsync("PK").Result.ErrorCode);
        }

        // The sixth start inside the minute is refused as RateLimited and leaves a retry delay.
        var throttled = IxveLorLicense.StartSessionAsync("PK").Result;
        Assert.Equal(LicenseErrorCodes.RateLimited, throttled.ErrorCode);
        Assert.False(throttled.IsSuccess);
        Assert.True(RateLimits.GetSyncRetryAfter() > TimeSpan.Zero);

        // Two checks pass and the third inside the window is refused.
        Assert.True(RateLimits.TryAcquireCheck());
        Assert.True(RateLimits.TryAcquireCheck());
        Assert.False(RateLimits.TryAcquireCheck());
        RateLimits.ResetLimits();
    }

    [Fact]
    public async Task Without_a_panel_initialisation_gives_a_refusal_and_usage_stays_uncounted_without_consent()
    {
        // Ключ в форме GG-XXXX-XXXX-XXXX-XXXX; панели и офлайн-кэша здесь нет.
        const string productKey = "GG-1A2B-3C4D-5E6F-7A8B";
        try
        {
            LicenseResult verdict = await IxveLorLicense.Initialize(productKey);
            Assert.True(IxveLorLicense.IsInitialized);
            Assert.False(verdict.IsValid);

            var counts = new Dictionary<string, long> { ["OPEN"] = 1 };
            // With no consent recorded, the counts are not accepted.
            Assert.Equal(UsageSubmitOutcome.NotConsented, IxveLorUsage.For(productKey).AddCounts(DateTime.Today, "1.0.0", counts).Outcome);
        }
        finally
        {
            // Shutdown runs in finally so the SDK is left uninitialised for other tests.
            IxveLorLicense.Shutdown();
        }
    }

    [Fact]
    public void Usage_counts_keep_only_safe_keys_in_range_for_a_past_or_current_day()
    {
        // open and OPEN merge into OPEN with 2+3=5. The key with a space, the zero count and the
        // value above MaxCountValue are dropped, which makes three.
        var counts = new Dictionary<string, long> { ["open"] = 2, ["OPEN"] = 3, ["bad key"] = 1, ["ZERO"] = 0, ["HUGE"] = TelemetryFiles.MaxCountValue + 1 };

        var kept = TelemetryFiles.FilterCounts(DateTime.Now.Date, "1.2.3", counts, out int dropped);
        Assert.Equal(new Dictionary<string, long> { ["OPEN"] = 5 }, kept);
        Assert.Equal(3, dropped);
        // A future day, or a version such as 1.2/../3, makes the whole call return null instead of
        // a filtered set.
        Assert.Null(TelemetryFiles.FilterCounts(DateTime.Now.Date.AddDays(1), "1.2.3", counts, out _));
        Assert.Null(TelemetryFiles.FilterCounts(DateTime.Now.Date, "1.2/../3", counts, out _));
    }
}
