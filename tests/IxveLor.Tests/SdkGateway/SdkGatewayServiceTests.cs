/*
 * Runs the panel's SdkGatewayService on a pipe unique to each test instance, built in the
 * constructor and stopped in Dispose. The tests talk to it with the SDK's own LicenseRequest and
 * LicenseResponse types, reached through the sdk alias. The handler gets a cache, a resolver and a
 * licence client pointed at a loopback server that answers every verify with 403, plus a plugin
 * manager and a settled startup gate; the remaining services are null. The tests cover a ping, a
 * refused licence check, plugin presence, protocol-version refusal and a second gateway trying to
 * take the same pipe.
 */
extern alias sdk;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.Tests.ApiClient;
using Licensing;
using Xunit;

namespace IxveLor.Tests.SdkGateway;

/// <summary>
/// The panel's gateway on a test pipe, spoken to as the SDK speaks: its own LicenseRequest written with default
/// options, the reply read into its LicenseResponse with the SDK's lenient options. The licence server is a
/// 127.0.0.1 server that refuses.
/// </summary>
[Collection("Connectivity")]
public sealed class SdkGatewayServiceTests : IDisposable
{
    /// <summary>
    /// These read settings match the SDK's: property names in any case, numbers given as strings,
    /// and enums as camelCase names or plain integers.
    /// </summary>
    private static readonly JsonSerializerOptions SdkReplyOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>
    /// Twelve hex digits of a new GUID keep each instance's pipe apart from any other gateway
    /// running at the same time.
    /// </summary>
    private readonly string _pipe = "ixvelor-test-" + Guid.NewGuid().ToString("N")[..12];
    private readonly LoopbackApi _server = new LoopbackApi().On("POST /api/licensing/verify",
        (_, _) => (403, "{\"status\":403,\"code\":\"LICENSE_NOT_FOUND\",\"detail\":\"No licence for this product\"}"));
    private readonly PluginConnectionManager _plugins = new();
    private readonly SdkGatewayService _gateway;

    public SdkGatewayServiceTests()
    {
        var licenseApi = new LicenseApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = _server.BaseUrl, TimeoutSeconds = 10 }));
        var cache = new AccountScopedLicenseCache(NullLogger.Instance);
        var gate = new PanelStartupGate();
        gate.MarkSettled();
        // Services not named with a value here are passed as null.
        var handler = new SdkRequestHandler(
            licenseCache: cache, leaseService: null, offlineModeService: null,
            licenseResolver: new ProductKeyResolver(licenseApi, cache, NullLogger.Instance),
            catalogClient: null, pluginInstaller: null, catalogCache: null, resultSigner: null,
            licenseClient: licenseApi, plugins: _plugins, startupGate: gate);
        _gateway = new SdkGatewayService(handler, _pipe, ownerRecordDirectory: Path.Combine(TestDataDirectory.Root, "runtime"));
        _gateway.Start();
    }

    public void Dispose()
    {
        // The gateway is stopped and disposed before the loopback server it calls.
        _gateway.StopAsync().GetAwaiter().GetResult();
        _gateway.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task Ping_IsAnswered()
    {
        LicenseResponse reply = await SendAsync(Request(MemberVisibility.Service));

        Assert.True(reply.Success);
        // The reply carries the protocol version the SDK itself declares.
        Assert.Equal(sdk::Licensing.PipeDefaults.ProtocolVersion, reply.ProtocolVersion);
    }

    [Fact]
    public async Task LicenceCheck_RefusedByTheServer_IsAnsweredAsARefusal()
    {
        LicenseRequest request = Request(MemberVisibility.Verify);
        request.ProductKey = "PK-GATEWAY-TEST";
        request.MachineFingerprint = "machine";

        LicenseResponse reply = await SendAsync(request);

        Assert.False(reply.Success);
        Assert.False(reply.IsValid);
        Assert.Equal("LICENSE_NOT_FOUND", reply.ErrorCode);
        // A refusal carries the server's code and no signed payload, and the server log proves the
        // request went out.
        Assert.Null(reply.SignedPayload);
        Assert.Contains(_server.Log, line => line.StartsWith("POST /api/licensing/verify", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Plugin_RegisteredHeartbeatUnregistered_ThenHeartbeatAsksToRegisterAgain()
    {
        // Every presence request names the same plugin instance, so register, heartbeat and
        // unregister all refer to one entry.
        LicenseRequest Presence(MemberVisibility type)
        {
            LicenseRequest r = Request(type);
            r.PluginInstanceId = "plugin-1";
            r.HostApplicationName = "AutoCAD R24.1";
            r.PluginVersion = "1.0.0";
            return r;
        }

        Assert.True((await SendAsync(Presence(MemberVisibility.Owner))).Success);
        PluginConnectionInfo registered = Assert.Single(_plugins.ActivePlugins);
        // The release code is derived from the host application name.
        Assert.Equal("R24.1", registered.HostReleaseCode);

        // MemberVisibility.Auditor sends the heartbeat and Guest the unregister, as the assertions
        // after each show.
        Assert.True((await SendAsync(Presence(MemberVisibility.Auditor))).Success);

        Assert.True((await SendAsync(Presence(MemberVisibility.Guest))).Success);
        Assert.False(_plugins.HasActivePlugins);

        // A heartbeat from a plugin that has unregistered is refused with PLUGIN_NOT_REGISTERED,
        // which tells it to register again.
        LicenseResponse afterUnregister = await SendAsync(Presence(MemberVisibility.Auditor));
        Assert.False(afterUnregister.Success);
        Assert.Equal("PLUGIN_NOT_REGISTERED", afterUnregister.ErrorCode);
    }

    [Theory]
    [InlineData(2)]
    [InlineData(5)]
    public async Task RequestOfAnotherProtocolVersion_IsRefused(int protocolVersion)
    {
        LicenseRequest request = Request(MemberVisibility.Verify, protocolVersion);
        request.ProductKey = "PK-GATEWAY-TEST";

        LicenseResponse reply = await SendAsync(request);

        Assert.False(reply.Success);
        Assert.True(reply.IsVersionMismatch);
        // Both versions are refused as mismatches, and no call reaches the licence server.
        Assert.Empty(_server.Log);
    }

    [Fact]
    public async Task SecondGatewayOnTheSamePipe_ReportsTheNameTakenAndKillsNobody()
    {
        var refused = new TaskCompletionSource<GatewayTakeoverRefusedEventArgs>();
        var handler = new SdkRequestHandler(null, null, null, null, null, null, null, null, null, new PluginConnectionManager());
        using var second = new SdkGatewayService(handler, _pipe, ownerRecordDirectory: Path.Combine(TestDataDirectory.Root, "runtime"));
        second.TakeoverRefused += (_, e) => refused.TrySetResult(e);
        // A ping first confirms the running gateway owns the pipe before the second one starts.
        Assert.True((await SendAsync(Request(MemberVisibility.Service))).Success);

        second.Start();
        GatewayTakeoverRefusedEventArgs e = await refused.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The second gateway finds the owner alive, kills nothing and raises TakeoverRefused, and
        // the first gateway still answers.
        Assert.Equal(StaleOwnerVerdict.HostAlive, e.Verdict);
        Assert.False(e.OwnerKilled);
        Assert.True((await SendAsync(Request(MemberVisibility.Service))).Success);
    }

    /// <summary>
    /// The SDK's request built as its fields are (its constructor's request id needs its hidden format string).
    /// </summary>
    private static LicenseRequest Request(MemberVisibility type, int protocolVersion = sdk::Licensing.PipeDefaults.ProtocolVersion)
    {
        // Fields not set below stay at their default values.
        var request = (LicenseRequest)RuntimeHelpers.GetUninitializedObject(typeof(LicenseRequest));
        request.RequestId = Guid.NewGuid().ToString("N");
        request.RequestType = type;
        request.ProtocolVersion = protocolVersion;
        request.SdkVersion = "2.2.0";
        return request;
    }

    /// <summary>One connection, one request, one reply, read as the SDK's PipeRequestClient reads it.</summary>
    private async Task<LicenseResponse> SendAsync(LicenseRequest request)
    {
        using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The connect waits up to five seconds, and the twenty-second token bounds the whole
        // exchange.
        await pipe.ConnectAsync(5000, timeout.Token);
        // The request is written as bare UTF-8 JSON with default serializer options and nothing
        // around it.
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request)), timeout.Token);
        await pipe.FlushAsync(timeout.Token);
        var buffer = new byte[16384];
        using var received = new MemoryStream();
        int read;
        do
        {
            read = await pipe.ReadAsync(buffer, timeout.Token);
            received.Write(buffer, 0, read);
        }
        while (read == buffer.Length);

        return JsonSerializer.Deserialize<LicenseResponse>(received.ToArray(), SdkReplyOptions)!;
    }
}
