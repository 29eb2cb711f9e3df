/*
 * Drives the plugin installer end to end against an in-process HTTP listener that answers fixed
 * routes, with every file under a fresh temporary root. Each test builds a zip and registers it,
 * together with a download descriptor carrying its SHA-256, through Release. It then calls
 * install, update, uninstall, recovery or the detector, and checks both the folders on disk and
 * the request keys the listener logged. xUnit makes a new instance per test, so each test gets its
 * own root, queue, installer and listener. The constructor registers the installation report
 * routes first, so a test only re-registers the ones it changes.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Detection;
using IxveLor.Infrastructure.Installation.Installers;
using IxveLor.Infrastructure.Installation.Models;
using IxveLor.Infrastructure.Logging;
using IxveLor.Tests.ApiClient;
using Xunit;

namespace IxveLor.Tests.Installation;

/// <summary>Bundle install, update, uninstall and scan against a 127.0.0.1 server the test starts.</summary>
[Collection("Connectivity")]
public sealed class PluginInstallerTests : IDisposable
{
    /// <summary>
    /// Static, so every test in the run shares the same product, installation and upgrade code; the
    /// routes registered in the constructor and the assertions built from InstallationId depend on
    /// these not changing.
    /// </summary>
    private static readonly Guid ProductId = Guid.NewGuid(), InstallationId = Guid.NewGuid(), UpgradeCode = Guid.NewGuid();
    /// <summary>
    /// A new folder name per instance keeps repeated or parallel runs from seeing each other's
    /// bundles; Dispose deletes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ixvelor-bundles-" + Guid.NewGuid().ToString("N"));
    private readonly FileServer _server = new();
    private readonly PendingOperationQueue _queue;
    private readonly PluginInstaller _installer;

    public PluginInstallerTests()
    {
        // The queue persists to a file inside the root, so queued reports from one test never
        // reach another.
        _queue = new PendingOperationQueue(Path.Combine(_root, "pending-operations.json"));
        var api = new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = _server.BaseUrl, TimeoutSeconds = 10 });
        // Bundles go under root/plugins, and files that cannot be deleted are recorded in their
        // own file under the same root.
        _installer = new PluginInstaller(new InstallationApiClient(api), _queue, null, NullLogger.Instance,
            Path.Combine(_root, "plugins"), pendingDeletionsPath: Path.Combine(_root, "pending-deletions.json"));
        // Default successful answers for the three report calls; a test that wants a report
        // deferred registers the same key again with another status, which replaces this entry.
        _server.Json("POST /api/user/installations", "{}");
        _server.Json($"PUT /api/user/installations/{InstallationId}", "{}");
        _server.Json($"DELETE /api/user/installations/{InstallationId}", "{}");
    }

    [Fact]
    public async Task Install_DownloadsChecksExtractsAndWritesPackageContents()
    {
        var result = await InstallAsync("1.0.0");

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var bundle = Path.Combine(_root, "plugins", "Demo.bundle");
        Assert.Equal(bundle, result.Data!.InstallPath);
        Assert.True(File.Exists(Path.Combine(bundle, "Contents", "net8.0", "Demo.dll")));
        var manifest = XDocument.Load(Path.Combine(bundle, "PackageContents.xml")).Root!;
        Assert.Equal("Demo", manifest.Attribute("ProductSlug")?.Value);
        Assert.Equal("1.0.0", manifest.Attribute("AppVersion")?.Value);
        // The module path is relative to the bundle folder: the zip entry
        // Demo.bundle/Contents/net8.0/Demo.dll ends up recorded as ./Contents/net8.0/Demo.dll.
        Assert.Equal("./Contents/net8.0/Demo.dll", manifest.Descendants("ComponentEntry").Single().Attribute("ModuleName")?.Value);
        Assert.Contains("POST /api/user/installations", _server.Log);
        // The download is confirmed through the per-download confirm route that Release registers.
        Assert.Contains(_server.Log, l => l.EndsWith("/confirm"));
        // GetDirectories throws if the staging folder is absent, so this requires the folder to
        // remain, just without any leftover subfolders.
        Assert.Empty(Directory.GetDirectories(Path.Combine(_root, "plugins", ".ixvelor-staging")));
    }

    [Fact]
    public async Task WrongChecksum_IsRefusedAndNothingIsInstalled()
    {
        // The advertised checksum is taken over other bytes, so the hash of the served zip cannot
        // match it.
        var result = await InstallAsync("1.0.0", checksumOf: Encoding.UTF8.GetBytes("something else"));

        Assert.False(result.IsSuccess);
        Assert.Equal(LocalInstallErrorCodes.HashMismatch, result.ErrorCode);
        Assert.False(Directory.Exists(Path.Combine(_root, "plugins", "Demo.bundle")));
        // No install report is sent when verification fails.
        Assert.DoesNotContain("POST /api/user/installations", _server.Log);
    }

    [Fact]
    public async Task Update_SwapsTheNewReleaseIn()
    {
        await InstallAsync("1.0.0");
        // The second release changes the content of Demo.dll and adds a file, so the test can tell
        // the new copy replaced the old one.
        var release = Release("2.0.0", Zip(("Demo.bundle/Contents/net8.0/Demo.dll", "v2"), ("Demo.bundle/Contents/net8.0/Extra.dll", "x")));

        var result = await _installer.UpdateAsync(ProductId, InstallationId, release, Guid.NewGuid(), "Demo");

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var bundle = Path.Combine(_root, "plugins", "Demo.bundle");
        Assert.Equal("v2", File.ReadAllText(Path.Combine(bundle, "Contents", "net8.0", "Demo.dll")));
        Assert.Equal("2.0.0", XDocument.Load(Path.Combine(bundle, "PackageContents.xml")).Root!.Attribute("AppVersion")?.Value);
        // Exactly one Demo-prefixed folder remains, so no backup or staging copy is left beside
        // the bundle.
        Assert.Equal(new[] { "Demo.bundle" }, BundleFolders());
        Assert.Contains($"PUT /api/user/installations/{InstallationId}", _server.Log);
    }

    [Fact]
    public async Task Uninstall_LeavesABusyFileForLaterAndRemovesItThen()
    {
        await InstallAsync("1.0.0");
        var bundle = Path.Combine(_root, "plugins", "Demo.bundle");
        // FileShare.None keeps the DLL locked, so the uninstall cannot delete it.
        var held = new FileStream(Path.Combine(bundle, "Contents", "net8.0", "Demo.dll"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var result = await _installer.UninstallAsync(InstallationId, ProductId, "Demo", null);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        // The locked file is reported by name and the uninstall still succeeds.
        Assert.Equal(new[] { "Demo.dll" }, result.Data!.PendingDeletions);
        // Nothing exists at the bundle path any more, although the held file is still open.
        Assert.False(Directory.Exists(bundle));
        Assert.Empty(await Detector().ScanInstalledProductsAsync());
        Assert.Contains($"DELETE /api/user/installations/{InstallationId}", _server.Log);
        // While the stream is held, a retry removes nothing and returns 0. Once it is disposed,
        // the same call removes the one recorded entry and no Demo-prefixed folder is left.
        Assert.Equal(0, _installer.ProcessPendingDeletions());

        held.Dispose();
        Assert.Equal(1, _installer.ProcessPendingDeletions());
        Assert.Empty(BundleFolders());
    }

    [Fact]
    public async Task InterruptedUpdate_PutsThePreviousCopyBack()
    {
        await InstallAsync("1.0.0");
        var bundle = Path.Combine(_root, "plugins", "Demo.bundle");
        // Moving the bundle to the .previous name leaves only the set-aside copy, as if an update
        // had stopped before the new copy arrived.
        Directory.Move(bundle, bundle + ".previous");

        // Recovery reports one restored bundle, and the bundle is found again under its normal
        // name.
        Assert.Equal(1, await _installer.RecoverInterruptedUpdatesAsync());
        Assert.True(_installer.IsInstalledLocally("Demo", ProductId, UpgradeCode));
        Assert.Equal(new[] { "Demo.bundle" }, BundleFolders());
    }

    [Fact]
    public async Task Scan_FindsTheInstalledBundle()
    {
        await InstallAsync("1.0.0");

        var found = Assert.Single(await Detector().ScanInstalledProductsAsync());

        Assert.Equal("Demo", found.ProductSlug);
        Assert.Equal("1.0.0", found.Version);
        Assert.Equal(DistributionType.Bundle, found.DistributionType);
        Assert.Equal(UpgradeCode, found.UpgradeCode);
        Assert.EndsWith(Path.Combine("net8.0", "Demo.dll"), found.MainDllPath);
    }

    [Fact]
    public async Task Reports_TheServerDefersWaitInTheQueue_OnesItRefusesAreDropped()
    {
        // A 503 on the install report leaves the report in the queue; the install result itself is
        // not checked here.
        _server.Json("POST /api/user/installations", "{}", status: 503);
        await InstallAsync("1.0.0");
        var queued = Assert.Single(_queue.Snapshot());
        Assert.Equal(PendingOperationType.Install, queued.Type);

        // This confirm has a download id with no registered route, so the listener answers it with
        // 404.
        _queue.Enqueue(new PendingOperation { Type = PendingOperationType.ConfirmDownload, DownloadId = Guid.NewGuid() });
        _server.Json("POST /api/user/installations", "{}");
        var api = new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = _server.BaseUrl, TimeoutSeconds = 10 });
        // Only the install report succeeds and counts as one. The queue still ends empty, so the
        // refused confirm was dropped instead of kept for a retry.
        Assert.Equal(1, await _queue.ProcessPendingAsync(new InstallationApiClient(api)));
        Assert.False(_queue.HasPending());
    }

    /// <summary>
    /// Folder names under plugins that start with Demo, so the bundle and any copies named after it
    /// all appear in the assertions.
    /// </summary>
    private string[] BundleFolders() =>
        Directory.GetDirectories(Path.Combine(_root, "plugins")).Select(Path.GetFileName).Where(n => n!.StartsWith("Demo")).ToArray()!;

    private InstallationDetector Detector()
    {
        // The detector keeps its own components file under the root and scans only the plugins
        // folder, with an empty second list of paths.
        var components = new PackageContentsManager(NullLogger.Instance, Path.Combine(_root, "components.json"));
        return new InstallationDetector(NullLogger.Instance, new IProductInstaller[] { new DllInstaller(components) }, components,
            new[] { Path.Combine(_root, "plugins") }, Array.Empty<string>());
    }

    /// <summary>
    /// Installs a one-file release; when checksumOf is given, the advertised hash is taken over
    /// those bytes instead of the zip.
    /// </summary>
    private Task<LocalInstallResult> InstallAsync(string version, byte[]? checksumOf = null)
    {
        var releaseId = Release(version, Zip(("Demo.bundle/Contents/net8.0/Demo.dll", "v1")), checksumOf);
        return _installer.InstallAsync(ProductId, releaseId, Guid.NewGuid(), "Demo");
    }

    /// <summary>Serves the zip and the download link of a new release; returns the release id.</summary>
    private Guid Release(string version, byte[] zip, byte[]? checksumOf = null)
    {
        // Each release gets new release and download ids, so the routes of an earlier release stay
        // registered but are not reused.
        var releaseId = Guid.NewGuid();
        var downloadId = Guid.NewGuid();
        // Lowercase hex of the SHA-256, sent below with a sha256: prefix.
        var sha = Convert.ToHexString(SHA256.HashData(checksumOf ?? zip)).ToLowerInvariant();
        _server.Bytes($"GET /files/{releaseId}.zip", zip);
        // This route key is the same for every release, so each call replaces the previous
        // descriptor; the release registered last is the one the next install or update downloads.
        _server.Json("POST /api/user/downloads",
            $"{{\"downloadId\":\"{downloadId}\",\"downloadUrl\":\"{_server.BaseUrl}/files/{releaseId}.zip\",\"fileName\":\"demo.zip\"," +
            $"\"checksum\":\"sha256:{sha}\",\"version\":\"{version}\",\"upgradeCode\":\"{UpgradeCode}\",\"bundleName\":\"Demo\"}}");
        _server.Json($"POST /api/user/downloads/{downloadId}/confirm", "{}");
        return releaseId;
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive
        // finishes writing when disposed, so ToArray must come after this block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, text) in entries)
            {
                // Disposing the writer in each iteration closes the entry stream before the next
                // entry is created, which ZipArchive in Create mode requires.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return buffer.ToArray();
    }

    public void Dispose()
    {
        _server.Dispose();
        // An IOException from a file that is still locked is swallowed, so cleanup does not fail
        // the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>127.0.0.1 server with fixed answers per "METHOD /path"; JSON or raw bytes.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Keyed by "METHOD /path". It is concurrent because tests register routes while the
        /// listener loop reads them.
        /// </summary>
        private readonly ConcurrentDictionary<string, (int Status, byte[] Body, string Type)> _routes = new();

        public FileServer()
        {
            BaseUrl = $"http://127.0.0.1:{LoopbackApi.FreePort()}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // A fire-and-forget loop that serves one request at a time. After Dispose closes the
            // listener, GetContextAsync throws and the catch ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    // The key uses AbsolutePath, so query strings play no part in matching.
                    var key = $"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath}";
                    // Every request is logged before the lookup, including those answered with
                    // 404.
                    Log.Enqueue(key);
                    // Unregistered routes get a 404 with an empty plain-text body.
                    var (status, body, type) = _routes.TryGetValue(key, out var r) ? r : (404, Array.Empty<byte>(), "text/plain");
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = type;
                    ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }
        public ConcurrentQueue<string> Log { get; } = new();
        public void Json(string route, string json, int status = 200) => _routes[route] = (status, Encoding.UTF8.GetBytes(json), "application/json");
        public void Bytes(string route, byte[] body) => _routes[route] = (200, body, "application/zip");
        public void Dispose() => _listener.Close();
    }
}
