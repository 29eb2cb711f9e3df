using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLor.Contracts.Manifests;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Updates;
using IxveLor.Infrastructure.Validation;
using IxveLor.Infrastructure.Wpf.Views;
using IxveLor.Tests.ApiClient;
using Xunit;

namespace IxveLor.Tests.Updates;

[Collection("Connectivity")]
public class AppUpdateCheckerTests : IDisposable
{
    /// <summary>
    /// Made once per process and shared by every test, so the key the listener serves, the
    /// signatures from Release and the installer bytes all agree.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly string Pem = Key.ExportSubjectPublicKeyInfoPem();
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(300_000);

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder and an empty
    /// Updates directory.
    /// </summary>
    private readonly string _root = Path.Combine(TestDataDirectory.Root, "updates-" + Guid.NewGuid().ToString("N"));
    private readonly Server _server = new();

    /// <summary>
    /// Set before any checker exists, so stored channel choices and postpones for this test land in
    /// its own folder.
    /// </summary>
    public AppUpdateCheckerTests() => UpdateSettingsStorage.RootOverride = _root;

    public void Dispose()
    {
        UpdateSettingsStorage.RootOverride = null;
        _server.Dispose();
    }

    private string UpdatesDir => Path.Combine(_root, "Updates");

    private AppUpdateChecker Checker(params string[] pins) => new(
        "user-panel", "1.2.0.0",
        new AppUpdateApiClient(new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = _server.BaseUrl, TimeoutSeconds = 10 })),
        () => new ManifestSigningPublicKeyCache(_server.BaseUrl, null, null, null, pins),
        new UpdateFileManager("user-panel", UpdatesDir),
        new HttpsAsLoopbackHttp(),
        ["127.0.0.1"],
        TimeSpan.FromSeconds(5));

    /// <summary>
    /// signedChannel goes only into the signed payload, so a test can sign for one channel while
    /// the checker asks for another.
    /// </summary>
    private AppUpdateInfo Release(string signedChannel = "stable")
    {
        // The same lowercase hex SHA-256 goes into the offer and into the signed payload, so a
        // correct download matches both.
        var sha = Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant();
        var payload = new AppReleaseSignaturePayload { Version = "1.3.0.0", Channel = signedChannel, Sha256 = sha, KeyVersion = 3 };
        return new AppUpdateInfo
        {
            UpdateAvailable = true,
            LatestVersion = "1.3.0.0",
            DownloadUrl = $"https://127.0.0.1:{_server.Port}/files/panel.msi",
            DownloadSize = Installer.Length,
            Sha256 = sha,
            Signature = ManifestSignatureValidatorTests.Sign(Key, payload),
            SignatureKeyVersion = 3,
        };
    }

    [Fact]
    public async Task Probe_AsksOnTheStoredChannel_AndReadsTheAnswer()
    {
        // Stores beta in this test's settings root. The checker is expected to read it and send
        // channel=beta on each check.
        UpdateChannelSelection.Apply(UpdateChannelSelection.BetaIndex);
        using var checker = Checker();

        _server.CheckAnswer = (200, "{\"updateAvailable\":true,\"latestVersion\":\"1.3.0.0\"}");
        Assert.Equal(AppUpdateProbe.Available, await checker.ProbeAsync());
        _server.CheckAnswer = (200, "{\"updateAvailable\":true,\"latestVersion\":\"1.2\"}");
        Assert.Equal(AppUpdateProbe.NoneAvailable, await checker.ProbeAsync());
        _server.CheckAnswer = (500, "{\"title\":\"down\",\"status\":500}");
        Assert.Equal(AppUpdateProbe.Unknown, await checker.ProbeAsync());

        // Every request carried beta, including the one that failed with 500.
        Assert.All(_server.Channels, c => Assert.Equal("beta", c));
        Assert.Equal(3, _server.Channels.Count);
    }

    [Fact]
    public async Task DownloadCutOff_ResumesIntoTheSessionFolder_AndThePinnedSignatureAdmitsIt()
    {
        // Pins the test key's thumbprint so the key fetched from the listener is accepted.
        using var checker = Checker(ManifestSigningPublicKeyCache.ComputeThumbprint(Pem));
        // 300,000 / 3 = 100,000: the first installer response is aborted after that many bytes.
        _server.CutAfter = Installer.Length / 3;

        var prepared = await checker.PrepareInstallerAsync(Release(), "stable", null, CancellationToken.None);

        Assert.True(prepared.InstallerPath is not null, prepared.Error);
        Assert.Equal(Installer, File.ReadAllBytes(prepared.InstallerPath));
        Assert.Equal("user-panel-1.3.0.0.msi", Path.GetFileName(prepared.InstallerPath));
        // The parent of the installer's folder is UpdatesDir, so the file sits in a per-session
        // subfolder.
        Assert.Equal(Path.GetFullPath(UpdatesDir), Path.GetDirectoryName(Path.GetDirectoryName(prepared.InstallerPath)));
        // The first request has no Range header. The second asks for "bytes=100000-", resuming at
        // exactly the byte count already received.
        Assert.Equal([null, $"bytes={Installer.Length / 3}-"], _server.Ranges.ToArray());
        // A finished download leaves no .partial file beside the installer.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(prepared.InstallerPath)!, "*.partial"));
    }

    [Fact]
    public async Task PackageSignedForAnotherChannel_OrKeyOutsideThePins_IsRefusedAndItsSessionRemoved()
    {
        // The key is pinned, but the package is signed for beta while stable is asked for, so it
        // fails at the signature stage.
        using (var checker = Checker(ManifestSigningPublicKeyCache.ComputeThumbprint(Pem)))
        {
            var refused = await checker.PrepareInstallerAsync(Release(signedChannel: "beta"), "stable", null, CancellationToken.None);
            Assert.Null(refused.InstallerPath);
            Assert.Equal(UpdateStage.VerifyingSignature, refused.FailedStage);
        }

        // Only the build's trusted thumbprints are pinned, and the test key is not among them, so
        // the key is refused as NotUsable before the signature matters.
        using (var checker = Checker(ManifestSigningPublicKeyCache.TrustedManifestThumbprints))
        {
            var refused = await checker.PrepareInstallerAsync(Release(), "stable", null, CancellationToken.None);
            Assert.Null(refused.InstallerPath);
            Assert.Contains(nameof(ManifestKeyFailure.NotUsable), refused.Error);
        }

        // Both refused sessions had their folders removed, leaving Updates with no subdirectories.
        Assert.Empty(Directory.GetDirectories(UpdatesDir));
    }

    /// <summary>The download guard admits https only; the test server speaks plain HTTP on 127.0.0.1.</summary>
    internal sealed class HttpsAsLoopbackHttp() : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        // Sends over http, then puts the https URI back on the request. The response's
        // RequestMessage is this same object, so code reading it still sees the address it asked
        // for.
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var asked = request.RequestUri!;
            request.RequestUri = new UriBuilder(asked) { Scheme = "http" }.Uri;
            var response = await base.SendAsync(request, ct);
            request.RequestUri = asked;
            return response;
        }
    }

    /// <summary>127.0.0.1: the update check, the signing key, and the installer (cut once after <see cref="CutAfter"/> bytes).</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();

        /// <summary>
        /// Takes a free port, starts listening and runs the accept loop in the background for the
        /// listener's lifetime.
        /// </summary>
        public Server()
        {
            Port = LoopbackApi.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            _ = Task.Run(LoopAsync);
        }

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";
        /// <summary>
        /// Answers 404 until a test sets its own reply.
        /// </summary>
        public (int Status, string Json) CheckAnswer { get; set; } = (404, "{}");
        public int? CutAfter { get; set; }
        public ConcurrentQueue<string?> Channels { get; } = new();
        public ConcurrentQueue<string?> Ranges { get; } = new();

        /// <summary>
        /// Ends when GetContextAsync throws, as it does once Dispose closes the listener. A failure
        /// inside Serve aborts only that one connection.
        /// </summary>
        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try { Serve(ctx); } catch { ctx.Response.Abort(); }
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            var response = ctx.Response;
            switch (ctx.Request.Url!.AbsolutePath)
            {
                case "/api/app-updates/check":
                    Channels.Enqueue(ctx.Request.QueryString["channel"]);
                    Write(response, CheckAnswer.Status, CheckAnswer.Json);
                    return;
                case "/api/manifest-signing/public-key":
                    Write(response, 200, JsonSerializer.Serialize(new { publicKeyPem = Pem, version = 3 }));
                    return;
                case "/files/panel.msi":
                    var range = ctx.Request.Headers["Range"];
                    Ranges.Enqueue(range);
                    // Only open-ended ranges are parsed: "bytes=100000-" gives 100,000, and no
                    // header gives 0.
                    var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
                    // A resumed request gets 206 and a Content-Range such as "bytes
                    // 100000-299999/300000". A request from 0 keeps the default 200.
                    if (from > 0)
                    {
                        response.StatusCode = 206;
                        response.Headers["Content-Range"] = $"bytes {from}-{Installer.Length - 1}/{Installer.Length}";
                    }
                    // The declared length is the full remainder even when the body is cut, so the
                    // client sees a response that ends early rather than a short complete one.
                    response.ContentLength64 = Installer.Length - from;
                    // The cut applies once, and only to a request from the start. CutAfter is
                    // cleared so the resume is served in full.
                    if (CutAfter is { } cut && from == 0)
                    {
                        CutAfter = null;
                        response.OutputStream.Write(Installer, 0, cut);
                        response.OutputStream.Flush();
                        response.Abort();
                        return;
                    }
                    response.OutputStream.Write(Installer, from, Installer.Length - from);
                    response.Close();
                    return;
                default:
                    Write(response, 404, "{}");
                    return;
            }
        }

        private static void Write(HttpListenerResponse response, int status, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes);
            response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
