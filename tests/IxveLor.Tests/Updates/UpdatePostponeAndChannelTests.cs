/*
 * Tests the postpone policy as pure functions over a fixed UTC instant, then round-trips the
 * channel choice and a postpone through the settings file. Postpones are counted per version, and
 * each one is active for a day. The second test switches RootOverride away and back to force a
 * reload, and restores null in finally.
 */
using IxveLor.Infrastructure.Updates;
using Xunit;

namespace IxveLor.Tests.Updates;

// UpdateSettingsStorage is process-wide; the update tests that touch it run in one collection.
[Collection("Connectivity")]
public class UpdatePostponeAndChannelTests
{
    /// <summary>
    /// A fixed UTC instant keeps the 23- and 24-hour checks exact.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Postpone_ThreePerVersion_ForADayEach_OnlyRequiredOffersSuppressed()
    {
        UpdatePostponeState? state = null;
        // Records the maximum number of postpones for 2.0, each call building on the previous
        // state.
        for (var i = 0; i < UpdatePostponePolicy.MaxPostpones; i++)
            state = UpdatePostponePolicy.RecordPostpone(state, "2.0", Now);

        Assert.Equal(0, UpdatePostponePolicy.RemainingFor(state, "2.0"));
        // The count is per version: 2.1 still has the full allowance after 2.0 is used up.
        Assert.Equal(UpdatePostponePolicy.MaxPostpones, UpdatePostponePolicy.RemainingFor(state, "2.1"));
        // Active at 23 hours and over at exactly 24, so one postpone lasts a day.
        Assert.True(UpdatePostponePolicy.IsActiveFor(state, "2.0", Now.AddHours(23)));
        Assert.False(UpdatePostponePolicy.IsActiveFor(state, "2.0", Now.AddHours(24)));
        Assert.False(UpdatePostponePolicy.IsActiveFor(state, "2.1", Now.AddHours(1)));
        // Recording for another version starts again at a count of 1.
        Assert.Equal(1, UpdatePostponePolicy.RecordPostpone(state, "2.1", Now).Count);

        // Of these three cases only the one that respects postpones, is required and has an active
        // postpone suppresses the offer.
        Assert.True(UpdatePostponePolicy.SuppressesOffer(respectPostpone: true, isRequired: true, postponeActive: true));
        Assert.False(UpdatePostponePolicy.SuppressesOffer(respectPostpone: true, isRequired: false, postponeActive: true));
        Assert.False(UpdatePostponePolicy.SuppressesOffer(respectPostpone: false, isRequired: true, postponeActive: true));
        // A positive 10-minute value wins over the 30-minute one. A negative value falls back to
        // the 30 minutes.
        Assert.Equal(TimeSpan.FromMinutes(10), UpdatePostponePolicy.LoopDelayFor(TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(10)));
        Assert.Equal(TimeSpan.FromMinutes(30), UpdatePostponePolicy.LoopDelayFor(TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(-1)));
    }

    [Fact]
    public void PostponeAndChannel_SurviveTheSettingsFile()
    {
        var root = Path.Combine(TestDataDirectory.Root, "update-settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            UpdateSettingsStorage.RootOverride = root;
            Assert.Equal(UpdateChannels.Stable, UpdateSettingsStorage.Load().Channel);
            // The beta index is accepted and stored. Index 7 is refused with false.
            Assert.True(UpdateChannelSelection.Apply(UpdateChannelSelection.BetaIndex));
            Assert.False(UpdateChannelSelection.Apply(7));
            UpdateSettingsStorage.Update(s => s.Postpones = new() { ["user-panel"] = UpdatePostponePolicy.RecordPostpone(null, "2.0", Now) }, true);

            // Another root and back: the settings are read again from the file.
            UpdateSettingsStorage.RootOverride = root + "-other";
            Assert.Equal(UpdateChannels.Stable, UpdateSettingsStorage.Load().Channel);
            UpdateSettingsStorage.RootOverride = root;
            var settings = UpdateSettingsStorage.Load();

            Assert.Equal(UpdateChannelSelection.BetaIndex, UpdateChannelSelection.ToSelection(settings.Channel));
            var postpone = UpdatePostponeState.FromSettings(settings, "user-panel");
            // One recorded postpone leaves the maximum minus one, and it is still active an hour
            // later after reloading from the file.
            Assert.Equal(UpdatePostponePolicy.MaxPostpones - 1, UpdatePostponePolicy.RemainingFor(postpone, "2.0"));
            Assert.True(UpdatePostponePolicy.IsActiveFor(postpone, "2.0", Now.AddHours(1)));
        }
        finally
        {
            // Puts the override back so later tests use the default root.
            UpdateSettingsStorage.RootOverride = null;
        }
    }
}
