/*
 * Tests check user-panel routing: how link strings resolve to routes, how routes group into
 * sections and tabs, how the uninstall-cleanup arguments are read, and whether the bootstrapper's
 * container supplies the team and pool-subscription clients. UserRouteServicesTests starts the
 * static AppBootstrapper and shuts it down in a finally block. It sits in the "Bootstrapper" xUnit
 * collection, so it does not run in parallel with other tests in that collection.
 */
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Plugin;
using Syberio.Commands.User;
using Xunit;

namespace IxveLor.Tests.UserPanel;

public class UserRoutingTests
{
    [Fact]
    public void A_licence_link_opens_that_licence()
    {
        var id = Guid.NewGuid();

        // "licenses/" followed by a Guid resolves to LicenseDetail carrying that id.
        Assert.Equal(new ResolvedUserRoute(UserRoute.LicenseDetail, id), UserRouteNames.Resolve("licenses/" + id));
        // A link whose id does not read is no licence and falls back to Home.
        Assert.Equal(new ResolvedUserRoute(UserRoute.Dashboard, null), UserRouteNames.Resolve("licenses/42"));
    }

    [Fact]
    public void Page_names_are_matched_ignoring_case_and_an_unknown_name_opens_home()
    {
        // Names act as aliases: "Support" opens SupportTickets, "FAVORITES" opens Catalog, and
        // "security" opens Profile.
        Assert.Equal(UserRoute.SupportTickets, UserRouteNames.Resolve("Support").Route);
        Assert.Equal(UserRoute.Catalog, UserRouteNames.Resolve("FAVORITES").Route);
        Assert.Equal(UserRoute.Profile, UserRouteNames.Resolve("security").Route);
        Assert.Equal(UserRoute.Dashboard, UserRouteNames.Resolve("nowhere").Route);
    }

    [Fact]
    public void A_page_inside_a_section_lights_its_tab_and_a_section_opens_on_its_first_tab()
    {
        // LicenseDetail belongs to Library and Updates lights the Installed tab, while Settings
        // belongs to no section.
        Assert.Equal((UserSection?)UserSection.Library, UserSections.SectionOf(UserRoute.LicenseDetail));
        Assert.Equal((UserRoute?)UserRoute.Installed, UserSections.TabFor(UserRoute.Updates));
        Assert.Equal((UserSection?)UserSection.Billing, UserSections.SectionOf(UserRoute.Purchases));
        Assert.Equal(new[] { UserRoute.Catalog, UserRoute.MyReviews }, UserSections.TabsOf(UserSection.Catalog));
        Assert.Equal(UserRoute.SupportTickets, UserSections.EntryRoute(UserSection.Support));
        Assert.Null(UserSections.SectionOf(UserRoute.Settings));
    }

    [Fact]
    public void Every_route_is_in_one_section_or_named_outside_them()
    {
        foreach (var route in Enum.GetValues<UserRoute>())
        {
            // XOR demands exactly one of the two: a route in a section and also listed outside, or
            // in neither, fails. The route's name is the failure message.
            Assert.True(UserSections.SectionOf(route).HasValue ^ UserSections.OutsideSections.Contains(route), route.ToString());
        }
    }

    [Fact]
    public void Uninstall_cleanup_tells_an_upgrade_from_an_uninstall_by_the_value_after_the_upgrade_flag()
    {
        static AutoCadAutoloadRecords.UninstallCleanupProbe Probe(params string[] args) => AutoCadAutoloadRecords.ProbeUninstallCleanup(args);

        // Any non-empty value after the upgrade flag reads as an upgrade, and an empty value reads
        // as a clean uninstall.
        Assert.Equal(AutoCadAutoloadRecords.UninstallCleanupProbe.Upgrade, Probe("--uninstall-cleanup-autoload", "--upgrade-in-progress", "{0A1B}"));
        Assert.Equal(AutoCadAutoloadRecords.UninstallCleanupProbe.CleanUninstall, Probe("--uninstall-cleanup-autoload", "--upgrade-in-progress", ""));
        // An older package passes no flag: product records stay, as on an upgrade.
        Assert.Equal(AutoCadAutoloadRecords.UninstallCleanupProbe.Unknown, Probe("--uninstall-cleanup-autoload"));
    }
}

[Collection("Bootstrapper")]
public class UserRouteServicesTests
{
    [Fact]
    public void The_team_and_billing_routes_find_their_clients_in_the_container()
    {
        // Initialize must run before GetService. The finally block shuts down even when an
        // assertion fails, so the next test in the collection starts clean.
        AppBootstrapper.Initialize(AppType.User);
        try
        {
            // UserWindow builds TeamPage from the container; the Billing route's pool view resolves its client with GetService.
            Assert.IsType<TeamApiClient>(AppBootstrapper.GetService<ITeamApiClient>());
            Assert.NotNull(AppBootstrapper.GetService<PoolSubscriptionApiClient>());
        }
        finally
        {
            AppBootstrapper.Shutdown();
        }
    }
}
