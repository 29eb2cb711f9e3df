using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Logging;
using Xunit;

namespace IxveLor.Tests.ApiClient;

// The library's installed and updates lists as LibraryViewModel joins them: InstallationApiClient as
// the IInstalledAndUpdatesSource of LibraryOfflineData over the account's OfflineViewStore.
[Collection("Connectivity")]
public class LibraryOfflineDataTests
{
    [Fact]
    public async Task InstalledAndUpdates_AreRefetched_ThenServedFromTheCopyWithoutConnection()
    {
        var machineId = Guid.NewGuid();
        var store = new OfflineViewStore(NullLogger.Instance, customDirectory: Path.Combine(TestDataDirectory.Root, "inst-" + Guid.NewGuid().ToString("N")));
        var registered = new MachineRegistrationResult(MachineRegistrationOutcome.Registered, machineId, string.Empty);
        string? query = null;
        using (var server = new LoopbackApi()
            .On("GET /api/user/installations", (req, _) => { query = req.Url!.Query; return (200, "[{\"productName\":\"Стены\",\"installedVersion\":\"1.2\"}]"); })
            .On("GET /api/v2/products/updates", (_, _) => (200, "[]")))
        {
            var api = new InstallationApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = server.BaseUrl, TimeoutSeconds = 5 }));
            var live = await new LibraryOfflineData(api, store).LoadAsync(registered);

            Assert.Equal((LibrarySourceState.Fresh, LibrarySourceState.Empty), (live.Installed.State, live.Updates.State));
            Assert.Equal($"?machineId={machineId}", query);
        }

        var offlineApi = new InstallationApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = $"http://127.0.0.1:{LoopbackApi.FreePort()}", TimeoutSeconds = 5 }));
        var noConnection = new MachineRegistrationResult(MachineRegistrationOutcome.ServerRefused, Guid.Empty, TransportFailure.NetworkErrorCode);
        var offline = await new LibraryOfflineData(offlineApi, store).LoadAsync(noConnection);

        Assert.Equal(LibrarySourceState.Stored, offline.Installed.State);
        Assert.Equal("1.2", Assert.Single(offline.Installed.Data!).InstalledVersion);
        Assert.Equal(LibrarySourceState.Empty, offline.Updates.State);
        Assert.NotNull(offline.Updates.SavedAtUtc);
    }
}
