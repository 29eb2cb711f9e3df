using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Logging;
using Xunit;

namespace IxveLor.Tests.ApiClient;

// The library's licence list as LibraryViewModel joins it: LicenseApiClient.GetUserLicensesAsync over
// the account's OfflineViewStore.
[Collection("Connectivity")]
public class LicensesLibrarySourceTests
{
    private static LicenseApiClient Licenses(string baseUrl)
        => new(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = baseUrl, TimeoutSeconds = 5 }));

    private static OfflineViewStore Store()
        => new(NullLogger.Instance, customDirectory: Path.Combine(TestDataDirectory.Root, "lib-" + Guid.NewGuid().ToString("N")));

    private const string OneLicense =
        "[{\"licenseId\":\"6f1c1b9e-0000-4000-8000-000000000001\",\"productId\":\"6f1c1b9e-0000-4000-8000-000000000002\"," +
        "\"productName\":\"Стены\",\"status\":\"active\",\"maxSeats\":2,\"usedMachines\":1," +
        "\"assignedMachines\":[{\"machineId\":\"6f1c1b9e-0000-4000-8000-000000000003\",\"machineName\":\"PC-1\",\"unbindState\":\"allowed\"}]}]";

    [Fact]
    public async Task Offline_ServesTheLastKnownList_WithItsAge()
    {
        var store = Store();
        using (var server = new LoopbackApi().On("GET /api/user/licenses", (_, _) => (200, OneLicense)))
        {
            var live = await new LibraryLicensesData(Licenses(server.BaseUrl).GetUserLicensesAsync, store).LoadAsync();
            Assert.Equal(LibrarySourceState.Fresh, live.State);
            Assert.Equal("allowed", live.Data![0].AssignedMachines[0].Unbind);
        }

        var offline = await new LibraryLicensesData(
            Licenses($"http://127.0.0.1:{LoopbackApi.FreePort()}").GetUserLicensesAsync, store).LoadAsync();

        Assert.Equal(LibrarySourceState.Stored, offline.State);
        Assert.Equal("Стены", Assert.Single(offline.Data!).ProductName);
        Assert.NotNull(offline.SavedAtUtc);
        Assert.Equal(TransportFailure.NetworkErrorCode, offline.ErrorCode);
    }

    [Fact]
    public async Task ServerRefusal_ShowsNoStoredList_AndEmptyAnswerReplacesIt()
    {
        var store = Store();
        store.Save("licenses", new List<UserLicenseDto> { new() { ProductName = "old" } });

        using var server = new LoopbackApi()
            .On("GET /api/user/licenses", (_, _) => (403, "{\"status\":403,\"code\":\"ACCOUNT_BLOCKED\",\"detail\":\"blocked\"}"));
        var refused = await new LibraryLicensesData(Licenses(server.BaseUrl).GetUserLicensesAsync, store).LoadAsync();
        Assert.Equal(LibrarySourceState.Unavailable, refused.State);
        Assert.Null(refused.Data);

        server.On("GET /api/user/licenses", (_, _) => (200, "[]"));
        var empty = await new LibraryLicensesData(Licenses(server.BaseUrl).GetUserLicensesAsync, store).LoadAsync();
        Assert.Equal(LibrarySourceState.Empty, empty.State);
        Assert.Empty(store.Load<List<UserLicenseDto>>("licenses")!.Value!);
    }
}
