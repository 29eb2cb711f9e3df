/*
 * Finds locally installed products through three sources and compares them with server records:
 * bundle folders and their manifests, components reported by the package contents manager, and
 * executables in legacy installer marker folders. ScanInstalledProductsAsync runs the three scans
 * in turn and concatenates their results, and DetectProductByUpgradeCodeAsync filters that
 * combined list. I/O and access errors are logged and skip only the affected root, bundle or
 * component; cancellation is checked once per candidate. SyncWithServer works only on the lists it
 * is given and touches no filesystem or installer.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IxveLor.Infrastructure.Installation.Installers;
using IxveLor.Infrastructure.Installation.Models;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Plugin;

namespace IxveLor.Infrastructure.Installation.Detection;

/// <summary>
/// Scans the system for installed products in various distribution types.
/// </summary>
public class InstallationDetector
{
    private readonly ILogger _logger;
    private readonly IEnumerable<IProductInstaller> _installers;
    private readonly PackageContentsManager _packageContentsManager;
    /// <summary>
    /// May hold null. ScanAutodeskBundlesAsync then substitutes the built-in root list each time it
    /// runs.
    /// </summary>
    private readonly IReadOnlyList<string> _installationRoots;
    /// <summary>
    /// May hold null. DetectLegacyMsiInstallationsAsync then substitutes the built-in marker list
    /// each time it runs.
    /// </summary>
    private readonly IReadOnlyList<string> _markerRoots;

    /// <summary>Error code of a library list that was not loaded because its client is missing.</summary>
    public const string NotAttemptedMessage = "NOT_ATTEMPTED";

    /// <param name="installationRoots">Folders holding <c>*.bundle</c> folders; null scans the Autodesk roots.</param>
    /// <param name="markerRoots">Folders of legacy installer markers; null uses the known ones.</param>
    public InstallationDetector(
        ILogger logger,
        IEnumerable<IProductInstaller> installers,
        PackageContentsManager packageContentsManager,
        IReadOnlyList<string>? installationRoots = null,
        IReadOnlyList<string>? markerRoots = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _installers = installers ?? throw new ArgumentNullException(nameof(installers));
        _packageContentsManager = packageContentsManager ?? throw new ArgumentNullException(nameof(packageContentsManager));
        // The null-forgiving operator stores a null root list unchanged. The fallback is resolved
        // at scan time, not here.
        _installationRoots = installationRoots!;
        _markerRoots = markerRoots!;
    }

    /// <summary>
    /// Runs the bundle, plugin-manager and legacy installer scans and returns all installations found.
    /// </summary>
    public virtual async Task<List<LocalInstallation>> ScanInstalledProductsAsync(CancellationToken ct = default)
    {
        // Results from the three sources are appended without removing duplicates. A product found
        // both as a bundle and by the plugin manager appears twice.
        var installations = new List<LocalInstallation>();
        _logger.Debug("Scanning for installed products...");

        // The scans run one after another in this order. An exception that no scan catches,
        // including cancellation, ends the whole call and discards results already gathered.
        installations.AddRange(await ScanAutodeskBundlesAsync(ct));
        installations.AddRange(await DetectViaPluginManagerAsync(ct));
        installations.AddRange(await DetectLegacyMsiInstallationsAsync(ct));

        _logger.Debug($"Product scan complete: {installations.Count} installation(s) found.");
        return installations;
    }

    /// <summary>
    /// Detects a specific product installation by Upgrade Code (GUID).
    /// </summary>
    public async Task<LocalInstallation?> DetectProductByUpgradeCodeAsync(Guid upgradeCode, CancellationToken ct = default)
    {
        // Each call runs a full three-source scan; nothing is cached. The first installation in
        // scan order with an equal UpgradeCode is returned, so bundle results win over plugin and
        // legacy ones.
        var all = await ScanInstalledProductsAsync(ct);
        return all.FirstOrDefault(i => i.UpgradeCode == upgradeCode);
    }

    /// <summary>
    /// Detects a specific product installation by its slug.
    /// </summary>
    public async Task<LocalInstallation?> DetectProductAsync(string productSlug, CancellationToken ct = default)
    {
        // Installers are asked in enumeration order, and the first non-null result wins. Later
        // installers are never queried, so registration order decides which distribution type is
        // reported.
        foreach (var installer in _installers)
        {
            var result = await installer.DetectInstallationAsync(productSlug, ct);
            if (result != null) return result;
        }

        return null;
    }

    /// <summary>
    /// Compares local installations with Server installations and provides a sync report.
    /// </summary>
    public SyncResult SyncWithServer(
        List<LocalInstallation> localInstallations,
        List<ServerInstallation> serverInstallations)
    {
        var syncResult = new SyncResult();
        // Server records without an UpgradeCode are left out of this index. Two records with the
        // same UpgradeCode make ToDictionary throw ArgumentException.
        var serverByUpgradeCode = serverInstallations
                                 .Where(s => s.UpgradeCode.HasValue)
                                 .ToDictionary(s => s.UpgradeCode!.Value);
        // Server records with a slug are keyed here, case-insensitively; when slugs differ only by
        // case, the first record in list order is kept.
        var serverBySlug = serverInstallations
                                 .Where(s => s.ProductSlug != null)
                                 .GroupBy(s => s.ProductSlug, StringComparer.OrdinalIgnoreCase)
                                 .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Tracks which server records were claimed by some local installation, so the rest can be
        // reported as ServerOnly.
        var processedServerIds = new HashSet<Guid>();

        // Example: server A has code U, server B has slug "Tool" and no code, and server C is
        // unmatched. A local with code U matches A. A local with no code and slug "tool" matches B
        // through the case-insensitive slug index. C lands in ServerOnly.
        foreach (var local in localInstallations)
        {
            ServerInstallation? matchedServer = null;

            // 1. Try UpgradeCode match (Most accurate)
            if (local.UpgradeCode.HasValue &&
                serverByUpgradeCode.TryGetValue(local.UpgradeCode.Value, out var svrByUpgrade))
            {
                matchedServer = svrByUpgrade;
                _logger.Debug($"Matched by UpgradeCode: {local.UpgradeCode} -> {svrByUpgrade.ProductSlug}");
            }
            // 2. Fallback to Slug match
            else if (serverBySlug.TryGetValue(local.ProductSlug, out var svrBySlug))
            {
                matchedServer = svrBySlug;
                _logger.Debug($"Matched by Slug Fallback: {local.ProductSlug}");
            }

            if (matchedServer != null)
            {
                // Several locals may match the same server record. Each is added to Matched, and
                // the server id is recorded once.
                syncResult.Matched.Add(local);
                processedServerIds.Add(matchedServer.InstallationId);
            }
            else
            {
                syncResult.LocalOnly.Add(local);
            }
        }

        // Filters the original list, not the indexes, so records lacking both an UpgradeCode and a
        // slug still appear here.
        syncResult.ServerOnly.AddRange(
            serverInstallations.Where(s => !processedServerIds.Contains(s.InstallationId)));

        return syncResult;
    }

    /// <summary>
    /// Scans all known locations for ".bundle" folders and returns their installation details.
    /// </summary>
    private async Task<List<LocalInstallation>> ScanAutodeskBundlesAsync(CancellationToken ct)
    {
        var installations = new List<LocalInstallation>();

        var rootsToScan = _installationRoots ?? AutodeskBundlePaths.AllScanRoots;

        var subDirs = new List<string>();
        foreach (var root in rootsToScan)
        {
            // Missing roots are skipped silently. Only roots that exist but cannot be listed are
            // logged.
            if (!Directory.Exists(root)) continue;

            List<string> found;
            try
            {
                found = Directory.GetDirectories(root, "*.bundle").ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warning($"[Issue #12] Skipping inaccessible scan root '{root}' ({ex.GetType().Name}: {ex.Message})" + " Root skipped.");
                continue;
            }

            subDirs.AddRange(found);
        }

        // No matching subfolder under any root gives an empty list without further work.
        if (subDirs.Count == 0) return installations;

        foreach (var rawSubDir in subDirs)
        {
            // Throws OperationCanceledException between bundles. Bundles already parsed in this
            // call are lost along with the rest.
            ct.ThrowIfCancellationRequested();

            // Skip specialized sub-bundles (ENU)
            if (rawSubDir.EndsWith(".ENU.bundle", StringComparison.OrdinalIgnoreCase)) continue;

            var reparseReason = "N/A";
            // When Directory.Exists is false, for example for a link whose target is gone,
            // IsUnresolvableReparsePoint is not called. The log then shows "N/A" as the reason.
            if (!Directory.Exists(rawSubDir) || IsUnresolvableReparsePoint(rawSubDir, out reparseReason))
            {
                _logger.Warning($"[Issue #12] Skipping unresolvable reparse point '{rawSubDir}' ({reparseReason})" + " Bundle skipped.");
                continue;
            }

            try
            {
                // ParseBundleAt as written always returns an object. The null check only guards
                // the add.
                var install = ParseBundleAt(rawSubDir);
                if (install != null)
                {
                    installations.Add(install);
                    _logger.Debug($"Found local bundle installation: {install.BundleName} (Upgrade Code: {install.UpgradeCode})");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warning($"[Issue #12] Failed to parse candidate bundle '{rawSubDir}' ({ex.GetType().Name}: {ex.Message})" + " Bundle skipped.");
            }
        }

        return installations;
    }

    /// <summary>
    /// Reads a single `.bundle` folder (parses `PackageContents.xml` + falls back to
    /// a main-DLL filesystem sweep) into a <see cref="LocalInstallation"/>.
    /// </summary>
    private LocalInstallation? ParseBundleAt(string bundlePath)
    {
        var packageXmlPath = Path.Combine(bundlePath, InstallationConstants.AutodeskXmlFile);
        var folderName = Path.GetFileName(bundlePath);

        // Every occurrence of the suffix constant is removed, case-insensitively. A name attribute
        // in the manifest replaces this value later.
        var cleanName = folderName.Replace(InstallationConstants.BundleFolderSuffix, InstallationConstants.EmptyString, StringComparison.OrdinalIgnoreCase);


        string? version = null;
        Guid? upgradeCode = null;
        Guid? productCode = null;
        string? mainDllPath = null;

        if (File.Exists(packageXmlPath))
        {
            try
            {
                // A malformed file or unreadable path throws here, which the catch below turns
                // into a debug log. The bundle is still reported from the folder name.
                var xml = XDocument.Load(packageXmlPath);
                // The manifest root may be the expected element directly, or wrap it one level down;
                // compare local names so both shapes parse.
                var rootEl = xml.Root?.Name.LocalName == InstallationConstants.PackageXmlRootElement
                    ? xml.Root
                    : xml.Root?.Element(InstallationConstants.PackageXmlRootElement);
                if (rootEl != null)
                {
                    version = rootEl.Attribute(InstallationConstants.PackageXmlVersionAttribute)?.Value;
                    var upgradeCodeStr = rootEl.Attribute(InstallationConstants.PackageXmlUpgradeCodeAttribute)?.Value;
                    // An empty or missing attribute leaves the code null, as does text that is not
                    // a GUID.
                    if (!string.IsNullOrEmpty(upgradeCodeStr))
                    {
                        // Trim removes any number of leading and trailing braces, so a value with
                        // only one brace still parses.
                        upgradeCodeStr = upgradeCodeStr.Trim('{', '}');
                        if (Guid.TryParse(upgradeCodeStr, out var g)) upgradeCode = g;
                    }

                    var productCodeStr = rootEl.Attribute(InstallationConstants.PackageXmlProductCodeAttribute)?.Value;
                    if (!string.IsNullOrEmpty(productCodeStr))
                    {
                        productCodeStr = productCodeStr.Trim('{', '}');
                        if (Guid.TryParse(productCodeStr, out var g)) productCode = g;
                    }

                    var name = rootEl.Attribute(InstallationConstants.PackageXmlNameAttribute)?.Value;
                    if (!string.IsNullOrEmpty(name)) cleanName = name;

                    // Try to find DLL from ComponentEntry.
                    //
                    // Match on the local name only so a default namespace declared on the
                    // manifest root does not hide the element.
                    var compEntry = rootEl.Descendants()
                        .FirstOrDefault(e => e.Name.LocalName == InstallationConstants.PackageXmlComponentEntryElement);
                    if (compEntry != null)
                    {
                        var entryName = compEntry.Attribute(InstallationConstants.PackageXmlModuleNameAttribute)?.Value;
                        if (!string.IsNullOrEmpty(entryName))
                        {
                            // Forward slashes in the manifest become the platform separator. The
                            // resulting path is not checked for existence here.
                            mainDllPath = Path.Combine(bundlePath, entryName.Replace('/', Path.DirectorySeparatorChar));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug($"Failed to parse XML for {folderName}: {ex.Message}");
            }
        }

        // Fallback path search if XML failed.
        if (string.IsNullOrEmpty(mainDllPath))
        {
            mainDllPath = FindMainDllInBundle(bundlePath);
        }

        return new LocalInstallation
        {
            ProductSlug = cleanName,
            Version = version,
            DistributionType = DistributionType.Bundle,
            InstallPath = bundlePath,
            MainDllPath = mainDllPath,
            UpgradeCode = upgradeCode,
            ProductCode = productCode,
            BundleName = folderName,
            InstalledAt = Directory.GetCreationTime(bundlePath)
        };
    }

    /// <summary>
    /// Returns true when the directory cannot be trusted for scanning: its attributes are
    /// unreadable, or it is a reparse point whose target is missing or cannot be resolved.
    /// </summary>
    private bool IsUnresolvableReparsePoint(string path, out string reason)
    {
        reason = "N/A";

        FileAttributes attributes;
        try
        {
            // Reads the directory's own attributes without following a link, so a link can be
            // inspected even when its target is gone.
            attributes = new DirectoryInfo(path).Attributes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = "attributes unreadable (" + ex.GetType().Name + ")";
            return true;
        }

        // An ordinary directory is accepted with no further checks.
        if ((attributes & FileAttributes.ReparsePoint) == 0)
        {
            return false;
        }

        try
        {
            // With false, only the immediate target is resolved, not a chain of links. Null here
            // means the path is not a link after all.
            var target = Directory.ResolveLinkTarget(path, false);
            if (target == null || !target.Exists)
            {
                reason = "reparse target missing";
                return true;
            }

            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = "reparse target unresolvable (" + ex.GetType().Name + ")";
            return true;
        }
    }

    /// <summary>
    /// Locates the main DLL within a bundle directory: the first DLL found in the
    /// Contents sub-folder, then in Contents, then in the bundle root.
    /// </summary>
    private string? FindMainDllInBundle(string bundlePath)
    {
        // Searched in this order, and the first folder with any DLL at its top level wins.
        // Example: a DLL only in the bundle root is returned when both Contents folders are empty
        // or missing.
        var searchPaths = new[]
        {
            Path.Combine(bundlePath, InstallationConstants.DirectoryContents, LocalAppDataVendors.AutodeskBundleSubpath),
            Path.Combine(bundlePath, InstallationConstants.DirectoryContents),
            bundlePath
        };

        foreach (var searchPath in searchPaths)
        {
            if (!Directory.Exists(searchPath)) continue;

            try
            {
                var candidates = Directory.GetFiles(searchPath, InstallationConstants.GlobalDllWildcard, SearchOption.TopDirectoryOnly);
                if (candidates.Length == 0) continue;
                // Returns the first entry in the order the filesystem lists them; names are not
                // compared.
                return candidates[0];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Debug($"[Issue #24] Skipping fallback path '{searchPath}' ({ex.GetType().Name})");
                // An access error in one search path ends the search with null instead of moving
                // on to the later paths.
                return null;
            }
        }

        return null;
    }

    private async Task<List<LocalInstallation>> DetectViaPluginManagerAsync(CancellationToken ct)
    {
        var results = new List<LocalInstallation>();
        var scan = await _packageContentsManager.ScanComponentsAsync(ct);
        // Only the first installer of the plugin type is used. With none registered, every
        // component gives null and the result is empty.
        var pluginInstaller = _installers.FirstOrDefault(i => i.SupportedType == DistributionType.PluginDll);

        foreach (var component in scan.Components)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                // A DllInstaller receives the whole component record. Any other plugin installer
                // gets only the slug through the general interface.
                var install = pluginInstaller is DllInstaller dllInstaller
                    ? await dllInstaller.DetectInstallationAsync(component, ct)
                    : pluginInstaller != null
                        ? await pluginInstaller.DetectInstallationAsync(component.ProductSlug, ct)
                        : null;

                if (install != null)
                {
                    results.Add(install);
                    _logger.Debug($"Found dynamic plugin installation via manager: {component.ProductSlug}");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warning($"[Issue #12] Failed to detect plugin component '{component.ProductSlug}' ({ex.GetType().Name}: {ex.Message})" + " Component skipped.");
            }
        }

        return results;
    }

    private async Task<List<LocalInstallation>> DetectLegacyMsiInstallationsAsync(CancellationToken ct)
    {
        var results = new List<LocalInstallation>();
        var files = new List<string>();

        // Collect candidate files from the marker paths
        foreach (var marker in _markerRoots ?? InstallationMarkerPaths.AllRoots)
        {
            if (!Directory.Exists(marker)) continue;

            try
            {
                files.AddRange(Directory.GetFiles(marker, InstallationConstants.GlobalExeWildcard));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.Warning($"[Issue #12] Skipping inaccessible MSI marker root '{marker}' ({ex.GetType().Name}: {ex.Message})" + " Root skipped.");
            }
        }

        if (files.Count == 0) return results;

        // Example: ...\Foo.exe in one marker root and ...\FOO.exe in another give one candidate,
        // "Foo", because Distinct keeps the first spelling. The name without extension becomes the
        // slug handed to the installer.
        var candidates = files
                         .Select(f => Path.GetFileNameWithoutExtension(f) ?? string.Empty)
                         .Where(n => n.Length > 0)
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .ToList();

        foreach (var candidate in candidates)
        {
            ct.ThrowIfCancellationRequested();

            // Looked up again for each candidate. With no installer of this type, every candidate
            // is skipped and the list stays empty.
            var installer = _installers.FirstOrDefault(i => i.SupportedType == DistributionType.Installer);
            if (installer == null) continue;

            // Unlike the other scans, errors thrown by the installer here are not caught per
            // candidate. They end the whole product scan.
            var install = await installer.DetectInstallationAsync(candidate, ct);
            if (install != null)
            {
                results.Add(install);
                _logger.Debug($"Found legacy installer installation: {candidate}");
            }
        }

        return results;
    }
}
