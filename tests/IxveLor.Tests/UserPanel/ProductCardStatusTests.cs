/*
 * Tests pin the rules the product card reads its state from: which basis an install rests on,
 * given the MSI flag, the server's record and the disk, and whether that basis counts as
 * installed; when a catalogue card shows as installed; how the session's local install cache is
 * reverified; when a trial is offered and which trial state shows; and how plan prices weigh the
 * yearly offer. SessionLocalInstallCache is static state shared across tests, so every test that
 * touches it calls ResetForTests first.
 */
using IxveLor.Infrastructure.ApiClient;
using Syberio.Commands.User.Pages;
using Xunit;

namespace IxveLor.Tests.UserPanel;

/// <summary>Правила состояния карточки продукта, вынесенные из страницы: установлен, пробный период, лицензия, цены тарифов.</summary>
public class ProductCardStatusTests
{
    /// <summary>
    /// Each row reads: MSI flag, the server's installed flag (null when it gave none), whether the
    /// disk shows the product, the expected basis, and whether that basis counts as installed. The
    /// third row is an MSI the server calls installed but the disk lacks, so it reads as stale and
    /// not installed.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, InstallBasis.FoundOnDisk, true)]       // диск сильнее устаревшей строки «не установлен»
    [InlineData(false, true, false, InstallBasis.ServerRecord, true)]
    [InlineData(true, true, false, InstallBasis.StaleServerRecord, false)] // MSI, которого на диске нет
    [InlineData(false, null, false, InstallBasis.Unknown, false)]
    public void Installed_follows_the_disk_before_the_server_record(bool isMsi, bool? serverSaysInstalled, bool onDisk, InstallBasis basis, bool installed)
    {
        // From picks the basis and IsInstalled judges that basis alone, so each row checks both
        // steps separately.
        Assert.Equal(basis, InstallStateBasis.From(isMsi, serverSaysInstalled, onDisk));
        Assert.Equal(installed, InstallStateBasis.IsInstalled(basis));
    }

    [Fact]
    public void Catalogue_card_is_installed_when_the_server_lists_it_active_or_this_session_saw_it_on_disk()
    {
        SessionLocalInstallCache.ResetForTests();
        var listed = Guid.NewGuid();
        var removed = Guid.NewGuid();
        var seenOnDisk = Guid.NewGuid();
        // The index is built from the server's list. "Updating" still counts as installed, while
        // "Uninstalled" does not.
        var index = CatalogInstalledDisplay.BuildInstalledIndex(new[]
        {
            new InstalledProductDto { ProductId = listed, Status = "Updating" },
            new InstalledProductDto { ProductId = removed, Status = "Uninstalled" },
        });
        // This product is absent from the server's list, so only the session cache can mark it
        // installed.
        SessionLocalInstallCache.Remember(seenOnDisk, new LocalInstallEvidence("walls", null, false, seenOnDisk));

        // The cache's answer is passed in as a bool, so the caller must query Contains itself.
        Assert.True(CatalogInstalledDisplay.IsInstalledIncludingSessionLocal(index, listed, SessionLocalInstallCache.Contains(listed)));
        Assert.False(CatalogInstalledDisplay.IsInstalledIncludingSessionLocal(index, removed, SessionLocalInstallCache.Contains(removed)));
        Assert.True(CatalogInstalledDisplay.IsInstalledIncludingSessionLocal(index, seenOnDisk, SessionLocalInstallCache.Contains(seenOnDisk)));
    }

    [Fact]
    public void Reverify_forgets_installs_gone_from_disk_and_keeps_the_ones_it_cannot_check()
    {
        SessionLocalInstallCache.ResetForTests();
        var gone = Guid.NewGuid();
        var probeFails = Guid.NewGuid();
        var noEvidence = Guid.NewGuid();
        SessionLocalInstallCache.Remember(gone, new LocalInstallEvidence("gone", null, false, gone));
        SessionLocalInstallCache.Remember(probeFails, new LocalInstallEvidence("broken", null, true, probeFails));
        // This entry holds an id but no evidence, so there is nothing to probe and it must be
        // kept.
        SessionLocalInstallCache.Remember(noEvidence);
        // The empty Guid is passed like any id, yet the last assertion expects it to be absent
        // afterwards.
        SessionLocalInstallCache.Remember(Guid.Empty);

        // The probe returns false for "gone", meaning it is no longer on disk, and throws for
        // "broken". Only the false answer removes an entry, so the count is 1 and a failing probe
        // keeps its entry.
        var forgotten = SessionLocalInstallCache.Reverify(e => e.ProductSlug == "broken" ? throw new IOException() : false);

        Assert.Equal(1, forgotten);
        Assert.False(SessionLocalInstallCache.Contains(gone));
        Assert.True(SessionLocalInstallCache.Contains(probeFails));
        Assert.True(SessionLocalInstallCache.Contains(noEvidence));
        Assert.False(SessionLocalInstallCache.Contains(Guid.Empty));
    }

    [Fact]
    public void Trial_is_offered_only_with_days_and_the_servers_consent_and_a_licence_without_it_counts_as_a_used_trial()
    {
        var startable = new ProductStatusDto { CanStartTrial = true };
        // An offer needs a true first argument, a positive day count and a status whose
        // CanStartTrial is set. Zero days, a default status or a null status each refuse it.
        Assert.True(ProductDetailBadgeDisplay.OffersTrialBadge(true, 14, startable));
        Assert.False(ProductDetailBadgeDisplay.OffersTrialBadge(true, 0, startable));
        Assert.False(ProductDetailBadgeDisplay.OffersTrialBadge(true, 14, new ProductStatusDto()));
        Assert.False(ProductDetailBadgeDisplay.OffersTrialBadge(true, 14, null));

        // With no trial status, a licence and a false third argument read as Expired, because the
        // licence counts as a used trial. A true third argument gives NotStarted instead.
        Assert.Equal(TrialUiState.Expired, ProductTrialDisplay.Resolve(null, false, false, hasLicense: true));
        Assert.Equal(TrialUiState.NotStarted, ProductTrialDisplay.Resolve(null, false, true, hasLicense: true));
        Assert.Equal(TrialUiState.Active, ProductTrialDisplay.Resolve("active", false, false, false));
    }

    [Fact]
    public void Plan_prices_read_the_yearly_offer_against_twelve_months()
    {
        // Twelve months at 1000 cost 12000 and the yearly price is 9000, so a year saves 3000,
        // which is 25%. DisplayPrice stays the monthly 1000.
        var subscription = new PlanOption { BillingModel = "Subscription", MonthlyPrice = 1000m, YearlyPrice = 9000m };
        Assert.Equal((1000m, true, true, 25), (subscription.DisplayPrice, subscription.HasYearlyOffer, subscription.HasYearlyDiscount, subscription.YearlySavingsPercent));

        // With no monthly price, DisplayPrice falls back to the yearly 12000. There is then
        // nothing to compare against, so there is no discount and 0%.
        var yearlyOnly = new PlanOption { BillingModel = "Subscription", YearlyPrice = 12000m };
        Assert.Equal((12000m, true, false, 0), (yearlyOnly.DisplayPrice, yearlyOnly.HasYearlyOffer, yearlyOnly.HasYearlyDiscount, yearlyOnly.YearlySavingsPercent));

        // A perpetual plan shows its one-time price and has no yearly offer. A maintenance price
        // of 0 reads as no maintenance.
        var perpetual = new PlanOption { BillingModel = "Perpetual", OneTimePrice = 30000m, MaintenanceYearlyPrice = 0m };
        Assert.Equal((30000m, false, false), (perpetual.DisplayPrice, perpetual.HasYearlyOffer, perpetual.HasMaintenance));
    }
}
