/*
 * Checks that OwnedLicenses keeps only licences the user holds outright or is trialling: the
 * subscription and the expired trial are dropped. Each kept row carries its kind, end date and,
 * for trials, days left.
 */
using IxveLor.Infrastructure.ApiClient;
using Syberio.Commands.User.Billing;
using Xunit;

namespace IxveLor.Tests.UserPanel;

public class BillingPictureTests
{
    [Fact]
    public void Owned_licences_are_running_trials_and_perpetual_licences_only()
    {
        var until = new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc);
        // "perpetual" is written in lower case here and still counts as a bought licence.
        var owned = BillingPicture.OwnedLicenses(new[]
        {
            new UserLicenseDto { ProductName = "Subscribed", BillingModel = "Subscription" },
            new UserLicenseDto { ProductName = "Ended trial", IsTrial = true, IsExpired = true },
            new UserLicenseDto { ProductName = "Trial", IsTrial = true, TrialExpiresAt = until, TrialDaysRemaining = 5 },
            new UserLicenseDto { ProductName = "Bought", BillingModel = "perpetual", MaintenanceExpiresAt = until },
        });

        // The perpetual licence comes before the trial, although the input lists them the other
        // way round.
        Assert.Equal(new[] { "Bought", "Trial" }, owned.Select(r => r.ProductName));
        Assert.Equal((OwnedLicenseKind.Perpetual, until), (owned[0].Kind, owned[0].Until));
        Assert.Equal((OwnedLicenseKind.Trial, until, (int?)5), (owned[1].Kind, owned[1].Until, owned[1].DaysLeft));
    }
}
