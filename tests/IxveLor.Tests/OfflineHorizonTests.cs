/*
 * Checks the offline horizon helpers. Effective keeps the earlier of the token expiry and the
 * payload's cacheValidUntil, falls back to the token when the payload is not JSON, and gives null
 * when both are missing. DaysLeft floors to whole days and never goes below zero.
 */
using IxveLor.Infrastructure.Licensing;
using Xunit;

namespace IxveLor.Tests;

public class OfflineHorizonTests
{
    [Fact]
    public void Effective_takes_the_earlier_of_token_and_signed_payload()
    {
        var token = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        var payload = "{\"cacheValidUntil\":\"2026-03-05T00:00:00Z\"}";

        Assert.Equal(new DateTime(2026, 3, 5, 0, 0, 0, DateTimeKind.Utc), OfflineHorizon.Effective(token, payload)?.ToUniversalTime());
        Assert.Equal(token, OfflineHorizon.Effective(token, "not json"));
        Assert.Null(OfflineHorizon.Effective(null, null));
    }

    [Fact]
    public void DaysLeft_floors_whole_days_and_clamps_past_horizons_at_zero()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        // 2.9 days ahead floors to 2; five hours past the horizon gives 0, and so does a missing
        // horizon.
        Assert.Equal(2, OfflineHorizon.DaysLeft(now.AddDays(2.9), now));
        Assert.Equal(0, OfflineHorizon.DaysLeft(now.AddHours(-5), now));
        Assert.Equal(0, OfflineHorizon.DaysLeft(null, now));
    }
}
