/*
 * Each test lays down files as the SDK would under the test data root, registers routes on a
 * loopback server, runs one pass of a panel sync service, and checks both the requests sent and
 * the files left behind. The constructor registers a bindings resolve that binds the product to
 * the studio. Dispose clears the current user and deletes the settings-sync, legal and telemetry
 * stores, so no test sees another's files. ProductAgreementGate.Current is static and is reset by
 * the test that sets it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.CloudSettings;
using IxveLor.Infrastructure.Legal;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.Telemetry;
using IxveLor.Tests.ApiClient;
using Xunit;

namespace IxveLor.Tests.Sync;

/// <summary>
/// The stores a product (through the SDK) leaves under the shared local root, read and synced by the
/// panel's services against a 127.0.0.1 server: cloud-settings outbox, legal decisions, usage counts.
/// </summary>
[Collection("Connectivity")]
public sealed class SharedStoreSyncTests : IDisposable
{
    private const string ProductKey = "ACME.TOOLS";
    private readonly string _root = TestDataDirectory.Root;
    /// <summary>
    /// New ids per test instance keep each test's user slot and space directories apart.
    /// </summary>
    private readonly Guid _user = Guid.NewGuid(), _product = Guid.NewGuid(), _studio = Guid.NewGuid();
    private readonly LoopbackApi _server = new();

    public SharedStoreSyncTests()
    {
        // A bindings resolve answers that the product belongs to the studio.
        _server.On("POST /api/user/settings/bindings/resolve", (_, _) => (200,
            $"{{\"products\":[{{\"productKey\":\"{ProductKey}\",\"productId\":\"{_product}\",\"studioId\":\"{_studio}\",\"status\":\"Bound\"}}],\"organizations\":[]}}"));
    }

    public void Dispose()
    {
        _server.Dispose();
        CurrentUserContext.Current.Clear();
        foreach (var store in new[] { "settings-sync", "legal", "telemetry" })
        {
            // A store that a test never touched has no directory, so that case is ignored.
            try { Directory.Delete(Path.Combine(_root, store), true); } catch (DirectoryNotFoundException) { }
        }
    }

    private IxveLorApiClient Api() => new(new ApiClientConfiguration { BaseUrl = _server.BaseUrl, TimeoutSeconds = 10 });

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>The SDK's usage record of one day in the user's slot.</summary>
    private string UsageRecord(string day)
    {
        // The record path is the user slot, then the product's directory name, then a file named
        // by day, product version and a suffix; updatedAtUtc is an hour old.
        var path = Path.Combine(_root, "telemetry", "usage", "u-" + _user.ToString("N"), UsageFiles.ProductDirName(ProductKey), day + "-1.2.0-a1.json");
        Write(path, $"{{\"formatVersion\":1,\"productKey\":\"{ProductKey}\",\"productVersion\":\"1.2.0\",\"openDateUtc\":\"{day}\",\"sdkVersion\":\"2.2.0\"," +
            $"\"updatedAtUtc\":\"{DateTime.UtcNow.AddHours(-1):O}\",\"counts\":{{\"line\":4,\"LINE\":1,\"trim\":2}}}}");
        return path;
    }

    /// <summary>
    /// Matching the route plus a space keeps one route from counting requests to a longer route
    /// that shares its prefix.
    /// </summary>
    private int Requests(string route) => _server.Log.Count(l => l.StartsWith(route + " ", StringComparison.Ordinal));

    [Fact]
    public async Task CloudSettings_OutboxWriteIsSentAndAcknowledged()
    {
        CurrentUserContext.Current.SetUser(_user, "ann@example.test", "Ann", null, null);
        var content = Encoding.UTF8.GetBytes("{\"grid\":5}");
        // The outbox record names its content by lowercase hex SHA-256 and size, so the hash is
        // computed over the exact bytes written to the .bin file.
        var sha = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        // The SDK's outbox record and its content beside it.
        var outbox = Path.Combine(_root, "settings-sync", "u-" + _user.ToString("N"), "outbox", "op-1");
        Write(outbox + ".json", $"{{\"formatVersion\":1,\"productKey\":\"{ProductKey}\",\"scope\":1,\"key\":\"layout\",\"op\":\"Put\"," +
            $"\"sha256\":\"{sha}\",\"size\":{content.Length},\"createdAtUtc\":\"{DateTime.UtcNow.AddMinutes(-1):O}\"}}");
        File.WriteAllBytes(outbox + ".bin", content);
        string? batch = null;
        // The sync reports no spaces, and the product space's batch route records the body and
        // acknowledges layout at version 3.
        _server.On("POST /api/user/settings/sync", (_, _) => (200, "{\"spaces\":[]}"))
            .On($"POST /api/user/settings/spaces/product/{_product:D}/batch", (_, body) =>
            {
                batch = body;
                return (200, "{\"results\":[{\"key\":\"layout\",\"status\":\"Ok\",\"version\":3}]}");
            });

        using var sync = new CloudSettingsSyncService(new CloudSettingsApiClient(Api()));
        await sync.RunOnceAsync();

        Assert.Contains("{\"grid\":5}", batch);
        // The acknowledgement empties the outbox and leaves the index entry at the server's
        // version, the local hash and the converged state.
        Assert.Empty(CloudSettingsStore.ReadOutbox(_user));
        var doc = CloudSettingsStore.ReadSpaceIndex(_user, CloudSettingsStore.SpaceDirName("product", _product, null))!.Documents["layout"];
        Assert.Equal((3L, sha, CloudSettingsStore.CachedDoc.StateConverged), (doc.Version, doc.Sha256, doc.State));
        Assert.Equal(ScopeNames.StateActive, CloudSettingsStore.ReadSession()!.State);
    }

    [Fact]
    public async Task CloudSettings_PulledOrgSpaceAdvancesTheIndexTheNextRequestReads()
    {
        CurrentUserContext.Current.SetUser(_user, "ann@example.test", "Ann", null, null);
        CloudSettingsStore.WriteBinding(_user, ProductKey, _product, _studio);
        var org = Guid.NewGuid();
        // The pull answers one scope-3 space whose scopeId is the studio and whose account is a
        // new org id, at space version 7.
        _server.On("POST /api/user/settings/sync", (_, _) => (200,
            $"{{\"spaces\":[{{\"scope\":3,\"scopeId\":\"{_studio}\",\"accountId\":\"{org}\",\"epoch\":\"{Guid.NewGuid()}\",\"spaceVersion\":7,\"status\":\"Ok\",\"items\":[]}}]}}"));

        using var sync = new CloudSettingsSyncService(new CloudSettingsApiClient(Api()));
        await sync.RunOnceAsync();

        // The org space's directory is named by account, then studio, as the pull request reads it.
        Assert.Equal(7, CloudSettingsStore.ReadSpaceIndex(_user, CloudSettingsStore.SpaceDirName("org", org, _studio))?.SpaceVersion);
    }

    [Fact]
    public async Task Agreements_DecisionFromTheOutboxIsSentThenCleared()
    {
        // A signed-in session is stored for the user that the decision names.
        CloudSettingsStore.WriteSession(_user, null, null, signedIn: true);
        var opId = Guid.NewGuid();
        var decision = Path.Combine(_root, "legal", "outbox", "d-1.json");
        // The decision record carries no source; the assertion below shows the panel sends it with
        // LegalWire.RowSourceUser.
        Write(decision, $"{{\"clientOpId\":\"{opId}\",\"productKey\":\"{ProductKey}\",\"kind\":\"{LegalWire.RowKindAgreementAccepted}\"," +
            $"\"userId\":\"{_user}\",\"decidedAtUtc\":\"2026-12-01T10:00:00Z\",\"agreementCode\":\"EULA\",\"textSha256\":\"{new string('a', 64)}\"}}");
        JsonElement sent = default;
        _server.On("POST /api/user/agreements/decisions", (_, body) =>
            {
                // Only the first decision of the batch is kept, cloned so it outlives the parsed
                // document.
                sent = JsonDocument.Parse(body).RootElement.GetProperty("decisions")[0].Clone();
                return (200, $"{{\"results\":[{{\"clientOpId\":\"{opId}\",\"status\":\"Accepted\"}}]}}");
            })
            .On("GET /api/user/agreements", (_, _) => (200, $"{{\"studios\":[{{\"studioId\":\"{_studio}\",\"studioName\":\"Acme\"}}]}}"));

        var settled = await new AgreementSyncService(new AgreementsApiClient(Api()), new CloudSettingsApiClient(Api())).RunCycleAsync();

        // RunCycleAsync reports true once the whole cycle has settled.
        Assert.True(settled);
        Assert.Equal((opId.ToString(), ProductKey, LegalWire.RowSourceUser, "EULA"),
            (sent.GetProperty("clientOpId").GetString(), sent.GetProperty("productKey").GetString(), sent.GetProperty("source").GetString(), sent.GetProperty("agreementCode").GetString()));
        // Acked, the overview cached, the product's binding resolved: only then is the record gone.
        Assert.False(File.Exists(decision));
        // The binding's studio comes from the bindings resolve registered in the constructor.
        Assert.Equal(_studio, CloudSettingsStore.ReadBinding(_user, ProductKey)!.StudioId);
    }

    [Fact]
    public async Task Agreements_StudioThatDeclinedTelemetryHasItsUnsentUsagePurged()
    {
        CloudSettingsStore.WriteSession(_user, null, null, signedIn: true);
        CloudSettingsStore.WriteBinding(_user, ProductKey, _product, _studio);
        // Yesterday's unsent usage belongs to the studio whose telemetry state the overview
        // reports as Revoked.
        var usage = UsageRecord(DateTime.Now.Date.AddDays(-1).ToString("yyyy-MM-dd"));
        _server.On("GET /api/user/agreements", (_, _) => (200, $"{{\"studios\":[{{\"studioId\":\"{_studio}\",\"telemetry\":{{\"state\":\"Revoked\"}}}}]}}"));

        await new AgreementSyncService(new AgreementsApiClient(Api()), new CloudSettingsApiClient(Api())).RunCycleAsync();

        // The pass deletes the unsent record.
        Assert.False(File.Exists(usage));
    }

    /// <summary>
    /// Answers every prompt with acceptance and the given telemetry box state, and keeps the
    /// request it was shown.
    /// </summary>
    private sealed class AcceptingPrompt(bool telemetryChecked) : IProductAgreementPrompt
    {
        public ProductAgreementPromptRequest? Shown;
        public ProductAgreementPromptAnswer Show(object owner, ProductAgreementPromptRequest request) { Shown = request; return new(true, telemetryChecked); }
    }

    [Theory]
    [InlineData("Accepted", ProductAgreementGateResult.Proceed, true)]
    [InlineData("Rejected", ProductAgreementGateResult.Failed, true)]
    // A user never asked before who leaves the telemetry box unchecked records a first decline.
    [InlineData("Accepted", ProductAgreementGateResult.Proceed, false)]
    public async Task AgreementGate_DownloadProceedsOnlyOnceTheAcceptanceIsRecorded(string status, ProductAgreementGateResult expected, bool telemetryChecked)
    {
        const string text = "# Terms\nUse it well.";
        // The served agreement carries the text's own fingerprint, which the prompt must receive
        // unchanged.
        var fingerprint = IxveLor.Contracts.Legal.AgreementText.Fingerprint(text);
        var kinds = new List<string?>();
        _server.On($"GET /api/catalog/products/{_product}/agreement", (_, _) => (200, JsonSerializer.Serialize(new { agreement = new
            {
                productId = _product, studioId = _studio, agreementCode = "EULA", title = "Terms", usesTelemetry = true, textSha256 = fingerprint, textMarkdown = text,
            } })))
            .On("GET /api/user/agreements", (_, _) => (200, "{\"studios\":[]}"))
            .On("POST /api/user/agreements/decisions", (_, body) =>
            {
                // Every decision sent is answered with the test row's status under its own
                // clientOpId, and each kind is collected in order.
                var decisions = JsonDocument.Parse(body).RootElement.GetProperty("decisions").EnumerateArray().ToList();
                kinds.AddRange(decisions.Select(d => d.GetProperty("kind").GetString()));
                return (200, JsonSerializer.Serialize(new { results = decisions.Select(d => new { clientOpId = d.GetProperty("clientOpId").GetGuid(), status }) }));
            });
        var prompt = new AcceptingPrompt(telemetryChecked);
        var sync = new AgreementSyncService(new AgreementsApiClient(Api()), new CloudSettingsApiClient(Api()));
        // As the panel wires it at start.
        ProductAgreementGate.Current = new(new ProductAgreementBackend(new ProductAgreementApiClient(Api()), new AgreementsApiClient(Api()), sync), prompt);
        try
        {
            var outcome = await ProductAgreementGate.EnsureAsync(new object(), _product, null);

            Assert.Equal(expected, outcome.Result);
            Assert.Equal(fingerprint, prompt.Shown?.TextSha256);
            // Two decisions go out in this order: the acceptance, then the telemetry choice taken
            // from the checkbox. A Rejected answer makes the gate fail instead of proceeding.
            Assert.Equal(new[] { LegalWire.RowKindAgreementAccepted, telemetryChecked
                ? IxveLor.Contracts.Legal.AgreementText.TelemetryChoiceGranted : IxveLor.Contracts.Legal.AgreementText.TelemetryChoiceDeclined }, kinds);
        }
        finally
        {
            ProductAgreementGate.Current = null;
        }
    }

    [Fact]
    public async Task Usage_AClosedDayIsUploadedOnce()
    {
        CloudSettingsStore.WriteSession(_user, null, null, signedIn: true);
        // Yesterday by the local date is a closed day, so its record can be uploaded.
        var day = DateTime.Now.Date.AddDays(-1).ToString("yyyy-MM-dd");
        UsageRecord(day);
        JsonElement report = default;
        _server.On("POST /api/telemetry/usage", (_, body) =>
        {
            report = JsonDocument.Parse(body).RootElement.GetProperty("reports")[0].Clone();
            // The server acknowledges the report as new under the reportId it was sent.
            return (200, $"{{\"results\":[{{\"reportId\":\"{report.GetProperty("reportId").GetString()}\",\"status\":\"accepted_new\"}}]}}");
        });
        using var host = new TelemetrySyncHost(new AgreementSyncService(new AgreementsApiClient(Api()), new CloudSettingsApiClient(Api())),
            new UsageUploadService(new CommandUsageApiClient(Api())));

        await host.RunOnceAsync();
        // The second pass finds nothing left to send.
        await host.RunOnceAsync();

        Assert.Equal(1, Requests("POST /api/telemetry/usage"));
        Assert.Equal((day, 5L, 2L), (report.GetProperty("day").GetString(), report.GetProperty("commands").GetProperty("LINE").GetInt64(),
            report.GetProperty("commands").GetProperty("TRIM").GetInt64()));
    }
}
