/*
 * Finds AutoCAD .bundle folders under one or more roots, reads each folder's PackageContents.xml
 * into a BundleInfo with its component entries, and switches autoload by renaming that manifest
 * between its normal and .disabled names. ScanAsync runs ScanInternal on the thread pool.
 * ScanInternal walks each root and hands every bundle folder to ScanSingleBundle, which picks the
 * manifest file; ParseManifest and ParseComponentEntry then fill in metadata, compatibility and
 * load state. EnableAutoloadAsync and DisableAutoloadAsync check their preconditions, rename
 * through RenameFileWithRetryAsync (falling back to an elevated PowerShell move), and rescan the
 * one bundle so the caller gets fresh state. LoadBundleAsync queues a NETLOAD command on the
 * active document. Series and platform come from the constructor overrides when given, otherwise
 * from the running application.
 */
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using App.ErrorReporting;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Plugin;

namespace IxveLor.AutoCAD.Plugin.BundleManagement;

/// <summary>
/// Scans all AutoCAD .bundle folders, reads PackageContents.xml (Autodesk native)
/// and manages autoload enable/disable via file rename.
/// Common controlling mechanism (used by both IxveLor and third-party extensions).
/// </summary>
public class BundleScanner : IBundleScanner
{
    /// <summary>
    /// A folder counts as a bundle only when its name ends with this suffix, compared
    /// case-insensitively, so "Tools.BUNDLE" qualifies.
    /// </summary>
    private const string BundleSuffix = ".bundle";
    private const string ManifestFileName = "PackageContents.xml";
    /// <summary>
    /// Autoload is switched off by renaming the manifest to this name; the scanner still reads it,
    /// so a disabled bundle keeps its metadata.
    /// </summary>
    private const string DisabledManifestFileName = "PackageContents.xml.disabled";
    /// <summary>
    /// Folder name of the hosting bundle; ScanSingleBundle flags it so it cannot be disabled or
    /// reloaded through this class.
    /// </summary>
    private const string SelfBundleFolderName = "ggplatform.bundle";
    /// <summary>
    /// Compared case-insensitively with the CompanyDetails Name attribute to set IsIxvelorPlugin,
    /// which drives the sort order.
    /// </summary>
    private const string IxvelorCompanyName = "IxveLor";
    /// <summary>
    /// With these two values a rename gets up to three attempts, waiting 500 ms after each of the
    /// first two IOException failures.
    /// </summary>
    private const int RenameMaxRetries = 3;
    private const int RenameRetryDelayMs = 500;

    /// <summary>
    /// Both this property and PlatformBundleRoot just forward AutodeskBundlePaths.PlatformRoot.
    /// </summary>
    private static string ApplicationPluginsPath
        => AutodeskBundlePaths.PlatformRoot;

    /// <summary>Path of the platform root.</summary>
    public static string PlatformBundleRoot => ApplicationPluginsPath;

    /// <summary>Roots scanned by default (Autodesk roots via AutodeskBundlePaths).</summary>
    private static IReadOnlyList<string> DefaultScanRoots => AutodeskBundlePaths.AllScanRoots;

    /// <summary>
    /// When set, this single directory replaces the default roots for every scan.
    /// </summary>
    private readonly string? _explicitScanDirectory;
    /// <summary>
    /// When these overrides are null, series and platform are read from the running application on
    /// each scan and after each autoload change.
    /// </summary>
    private readonly string? _currentSeriesOverride;
    private readonly string? _currentPlatformOverride;
    /// <summary>
    /// Optional; Log does nothing when it is null.
    /// </summary>
    private readonly ILogger? _logger;

    /// <param name="scanDirectory">Explicit scan directory (tests/diagnostics). When null, uses the default Autodesk roots.</param>
    /// <param name="currentSeriesOverride">Overrides the current series (otherwise read from Application.Version).</param>
    /// <param name="currentPlatformOverride">Overrides the current platform (otherwise the detected product, or "AutoCAD").</param>
    public BundleScanner(
        ILogger? logger = null,
        string? scanDirectory = null,
        string? currentSeriesOverride = null,
        string? currentPlatformOverride = null)
    {
        _logger = logger;
        _explicitScanDirectory = scanDirectory;
        _currentSeriesOverride = currentSeriesOverride;
        _currentPlatformOverride = currentPlatformOverride;
    }

    public Task<BundleScanResult> ScanAsync(CancellationToken ct = default)
    {
        // The scan does blocking file I/O, so it runs on the thread pool; the same token cancels
        // it before it starts and between bundle folders.
        return Task.Run(() => ScanInternal(ct), ct);
    }

    private BundleScanResult ScanInternal(CancellationToken ct)
    {
        // A null series is allowed here: IsComponentCompatible then skips the SeriesMin/SeriesMax
        // check.
        var series = _currentSeriesOverride ?? GetCurrentAutoCADSeries();
        var platform = _currentPlatformOverride ?? GetCurrentPlatform();

        // The explicit directory is wrapped in a one-element list so the loop below handles both
        // cases the same way.
        IReadOnlyList<string> scanRoots = _explicitScanDirectory != null
            ? [_explicitScanDirectory]
            : DefaultScanRoots;

        Log($"Scanning {string.Join("; ", scanRoots)}, series={series}, platform={platform}");

        var bundles = new List<BundleInfo>();
        var scannedRoots = new List<string>();
        var missingRoots = new List<string>();

        foreach (var scanRoot in scanRoots)
        {
            // Missing root is a legitimate case: never exception.
            if (!Directory.Exists(scanRoot))
            {
                missingRoots.Add(scanRoot);
                continue;
            }
            scannedRoots.Add(scanRoot);

            // Only direct children of each root are inspected, so nested bundles are not found; an
            // exception from GetDirectories, such as access denied, is not caught here.
            var bundleFolders = Directory.GetDirectories(scanRoot)
                .Where(d => Path.GetFileName(d).EndsWith(BundleSuffix, StringComparison.OrdinalIgnoreCase));

            foreach (var bundlePath in bundleFolders)
            {
                // Checked per bundle, so a long scan stops between folders rather than in the
                // middle of a parse.
                ct.ThrowIfCancellationRequested();
                var info = ScanSingleBundle(bundlePath, series, platform);
                bundles.Add(info);
            }
        }

        if (missingRoots.Count > 0)
        {
            Log("Roots absent (normal, not a failure): " + string.Join("; ", missingRoots));
        }

        // With no existing root, the result carries the requested roots joined with "; " and
        // assigns no bundle list, so it still shows what was looked for.
        if (scannedRoots.Count == 0)
        {
            Log("No scan root exists on this machine");
            return new BundleScanResult
            {
                ScannedDirectory = string.Join("; ", scanRoots),
                CurrentAutoCADSeries = series,
                CurrentPlatform = platform
            };
        }

        // Classification: IxveLor at top, then alphabetical by display name
        bundles.Sort((a, b) =>
        {
            // b is compared to a, so true sorts before false and IxveLor bundles come first.
            var rank = b.IsIxvelorPlugin.CompareTo(a.IsIxvelorPlugin);
            // Within each group, ties are broken by display name ignoring case, so "alpha" sorts
            // before "Beta".
            return rank != 0 ? rank : string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
        });

        Log($"Scan complete: {bundles.Count} bundles found");

        return new BundleScanResult
        {
            Bundles = bundles,
            ScannedDirectory = string.Join("; ", scannedRoots),
            CurrentAutoCADSeries = series,
            CurrentPlatform = platform
        };
    }

    private BundleInfo ScanSingleBundle(string bundlePath, string currentSeries, string currentPlatform)
    {
        var folderName = Path.GetFileName(bundlePath);
        // Self detection uses the folder name only, not the manifest contents.
        var isSelfBundle = string.Equals(folderName, SelfBundleFolderName, StringComparison.OrdinalIgnoreCase);

        var enabledPath = Path.Combine(bundlePath, ManifestFileName);
        var disabledPath = Path.Combine(bundlePath, DisabledManifestFileName);

        var hasEnabled = File.Exists(enabledPath);
        var hasDisabled = File.Exists(disabledPath);
        // Autoload counts as enabled exactly when the normal manifest name exists; a folder
        // holding only the .disabled file is reported as disabled.
        var isAutoloadEnabled = hasEnabled;

        // If both files exist the enabled manifest is read; if neither exists the bundle is still
        // listed, as invalid, with the manifest-missing text.
        var manifestPath = hasEnabled ? enabledPath : (hasDisabled ? disabledPath : null);
        if (manifestPath is null)
        {
            return CreateInvalidBundle(folderName, bundlePath, isAutoloadEnabled, isSelfBundle,
                BundleTexts.ManifestMissing);
        }

        try
        {
            // Any load or parse failure, such as malformed XML or an unreadable file, becomes an
            // invalid entry carrying the exception message, so one bad bundle does not abort the
            // whole scan.
            var doc = XDocument.Load(manifestPath);
            return ParseManifest(doc, folderName, bundlePath, isAutoloadEnabled, isSelfBundle,
                currentSeries, currentPlatform);
        }
        catch (Exception ex)
        {
            Log($"Failed to parse {manifestPath}: {ex.Message}");
            return CreateInvalidBundle(folderName, bundlePath, isAutoloadEnabled, isSelfBundle,
                BundleTexts.Format("BundleScanner_XmlParseErrorFmt", ex.Message));
        }
    }

    private BundleInfo ParseManifest(
        XDocument doc,
        string folderName,
        string bundlePath,
        bool isAutoloadEnabled,
        bool isSelfBundle,
        string currentSeries,
        string currentPlatform)
    {
        var root = doc.Root;
        // Accepts ApplicationPackage either as the root element or as a direct child of the root;
        // otherwise the root itself is read, and its attributes just come back missing.
        var appPackage = root?.Name.LocalName == "ApplicationPackage"
            ? root
            : root?.Element("ApplicationPackage") ?? root;

        // Without a Name attribute the folder name minus ".bundle" is shown, so "Tools.bundle"
        // becomes "Tools".
        var displayName = appPackage!.Attribute("Name")?.Value
            ?? StripBundleSuffix(folderName);
        var description = appPackage.Attribute("Description")?.Value;
        var appVersion = appPackage.Attribute("AppVersion")?.Value;
        // Missing or malformed GUIDs become null rather than failing the parse.
        var productCode = TryParseGuid(appPackage.Attribute("ProductCode")?.Value);
        var upgradeCode = TryParseGuid(appPackage.Attribute("UpgradeCode")?.Value);

        var companyElement = appPackage.Element("CompanyDetails");
        var author = companyElement?.Attribute("Name")?.Value;
        var authorUrl = companyElement?.Attribute("Url")?.Value;

        var isIxvelorPlugin = string.Equals(author, IxvelorCompanyName, StringComparison.OrdinalIgnoreCase);

        var components = new List<BundleComponentEntry>();
        // Every Components container is read, not just the first; ParseComponentEntry drops
        // entries that lack AppName or ModuleName.
        foreach (var componentsContainer in appPackage.Elements("Components"))
        {
            foreach (var entry in componentsContainer.Elements("ComponentEntry"))
            {
                var comp = ParseComponentEntry(entry, bundlePath, isAutoloadEnabled, currentSeries, currentPlatform);
                if (comp is not null)
                    components.Add(comp);
            }
        }

        // The bundle counts as loaded if at least one component reports loaded; with no components
        // it is false.
        var isLoaded = components.Any(c => c.IsDllLoaded);

        DateTime? installedAt = null;
        try
        {
            // The bundle folder's creation time serves as the install time; if it cannot be read,
            // InstalledAt stays null.
            installedAt = Directory.GetCreationTimeUtc(bundlePath);
        }
        catch { /* creation time not accessible */ }

        return new BundleInfo
        {
            BundleFolderName = folderName,
            BundlePath = bundlePath,
            DisplayName = displayName,
            Description = description,
            Author = author,
            AuthorUrl = authorUrl,
            Version = appVersion,
            ProductCode = productCode,
            UpgradeCode = upgradeCode,
            Components = components,
            IsAutoloadEnabled = isAutoloadEnabled,
            IsLoaded = isLoaded,
            IsIxvelorPlugin = isIxvelorPlugin,
            IsSelfBundle = isSelfBundle,
            InstalledAt = installedAt,
            HasValidManifest = true
        };
    }

    private BundleComponentEntry? ParseComponentEntry(
        XElement entry,
        string bundlePath,
        bool isAutoloadEnabled,
        string currentSeries,
        string currentPlatform)
    {
        var appName = entry.Attribute("AppName")?.Value;
        var moduleName = entry.Attribute("ModuleName")?.Value;
        // Both attributes are needed to name and locate the component; returning null makes the
        // caller skip the entry.
        if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(moduleName))
            return null;

        var appType = entry.Attribute("AppType")?.Value;
        var appDescription = entry.Attribute("AppDescription")?.Value;
        var version = entry.Attribute("Version")?.Value;
        // Only "True" in any case, or "1", counts as true; a missing attribute or any other value
        // is false.
        var loadOnStartup = ParseBoolAttribute(entry, "LoadOnAutoCADStartup");
        var loadOnCommand = ParseBoolAttribute(entry, "LoadOnCommandInvocation");

        // Requirements on the entry win; otherwise those on the parent Components element apply to
        // every entry under it.
        var runtimeReq = entry.Element("RuntimeRequirements")
            ?? entry.Parent?.Element("RuntimeRequirements");
        var platform = runtimeReq?.Attribute("Platform")?.Value;
        var os = runtimeReq?.Attribute("OS")?.Value;
        var seriesMin = runtimeReq?.Attribute("SeriesMin")?.Value;
        var seriesMax = runtimeReq?.Attribute("SeriesMax")?.Value;

        // AppType is optional in the manifest, so it is inferred from the module extension; for
        // example "foo.lsp" gives Lisp.
        if (string.IsNullOrEmpty(appType))
            appType = InferAppType(moduleName);

        // The path is resolved for every module type, not only DLLs, and feeds both the existence
        // check and the .Net loaded check.
        var resolvedDllPath = ResolveDllPath(bundlePath, moduleName);
        var dllExists = resolvedDllPath is not null && File.Exists(resolvedDllPath);

        // A component counts as compatible unless its platform list or its series range rules out
        // the current application.
        var compatible = IsComponentCompatible(platform, seriesMin, seriesMax, currentSeries, currentPlatform);

        // IsLoaded semantics per component:
        // - .Net (DLL):   live state via Assembly (Reflection, no Win32)
        // - other types (lisp/vlx/menu/cui...): autoload enabled + file exists + compat + startup flag
        bool compLoaded;
        // For .Net the answer comes from the live AppDomain, so it does not depend on autoload
        // state or compatibility; other types are only estimated from manifest flags and file
        // presence.
        if (string.Equals(appType, ".Net", StringComparison.OrdinalIgnoreCase))
            compLoaded = dllExists && IsAssemblyLoaded(resolvedDllPath!);
        else
            compLoaded = isAutoloadEnabled && dllExists && compatible && loadOnStartup;

        var commands = ParseCommands(entry);

        return new BundleComponentEntry
        {
            AppName = appName,
            ModuleName = moduleName,
            ResolvedDllPath = resolvedDllPath,
            AppType = appType,
            AppDescription = appDescription,
            LoadOnAutoCADStartup = loadOnStartup,
            LoadOnCommandInvocation = loadOnCommand,
            Version = version,
            Platform = platform,
            OS = os,
            SeriesMin = seriesMin,
            SeriesMax = seriesMax,
            IsDllLoaded = compLoaded,
            DllExists = dllExists,
            IsCompatibleWithCurrentAutoCAD = compatible,
            Commands = commands
        };
    }

    public async Task<BundleInfo> EnableAutoloadAsync(BundleInfo bundle, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // The passed BundleInfo must reflect the current state: a request that does not match it
        // is rejected instead of renaming.
        if (bundle.IsAutoloadEnabled)
            throw new InvalidOperationException(
                BundleTexts.Format("BundleScanner_AlreadyEnabledFmt", bundle.BundleFolderName));

        var disabledPath = Path.Combine(bundle.BundlePath, DisabledManifestFileName);
        var enabledPath = Path.Combine(bundle.BundlePath, ManifestFileName);

        // The in-memory state may be out of date, so the file itself is checked before renaming.
        if (!File.Exists(disabledPath))
            throw new InvalidOperationException(
                BundleTexts.Format("BundleScanner_FileNotFoundFmt", DisabledManifestFileName,
                    bundle.BundleFolderName));

        await RenameFileWithRetryAsync(disabledPath, enabledPath, ct);

        Log($"Enabled autoload: {bundle.BundleFolderName}");
        // The bundle is rescanned from disk so the returned BundleInfo reflects the new file name;
        // callers should replace their old instance with it.
        return ScanSingleBundle(bundle.BundlePath, _currentSeriesOverride ?? GetCurrentAutoCADSeries(), _currentPlatformOverride ?? GetCurrentPlatform());
    }

    public async Task<BundleInfo> DisableAutoloadAsync(BundleInfo bundle, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // The self bundle may not be disabled; EnableAutoloadAsync has no matching check.
        if (bundle.IsSelfBundle)
            throw new InvalidOperationException(BundleTexts.Get("BundleScanner_CannotDisableSelf"));

        if (!bundle.IsAutoloadEnabled)
            throw new InvalidOperationException(
                BundleTexts.Format("BundleScanner_AlreadyDisabledFmt", bundle.BundleFolderName));

        var enabledPath = Path.Combine(bundle.BundlePath, ManifestFileName);
        var disabledPath = Path.Combine(bundle.BundlePath, DisabledManifestFileName);

        if (!File.Exists(enabledPath))
            throw new InvalidOperationException(
                BundleTexts.Format("BundleScanner_FileNotFoundFmt", ManifestFileName, bundle.BundleFolderName));

        await RenameFileWithRetryAsync(enabledPath, disabledPath, ct);

        Log($"Disabled autoload: {bundle.BundleFolderName}");
        return ScanSingleBundle(bundle.BundlePath, _currentSeriesOverride ?? GetCurrentAutoCADSeries(), _currentPlatformOverride ?? GetCurrentPlatform());
    }

    public Task<BundleLoadResult> LoadBundleAsync(BundleInfo bundle, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // The hosting bundle is already loaded, so a reload through NETLOAD is refused.
        if (bundle.IsSelfBundle)
            return Task.FromResult(
                BundleLoadResult.Failure(BundleTexts.Get("BundleScanner_CannotReloadSelf")));

        // Only the first compatible .Net component whose file exists is loaded; the bundle's other
        // components are ignored.
        var dotNetComponent = bundle.Components.FirstOrDefault(c =>
            c.IsCompatibleWithCurrentAutoCAD &&
            string.Equals(c.AppType, ".Net", StringComparison.OrdinalIgnoreCase) &&
            c.DllExists);

        if (dotNetComponent is null)
            return Task.FromResult(
                BundleLoadResult.Failure(BundleTexts.Get("BundleScanner_NoCompatibleComponent")));

        var dllPath = dotNetComponent.ResolvedDllPath!;
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // SendStringToExecute needs a document to queue the command on.
            if (doc == null)
                return Task.FromResult(
                    BundleLoadResult.Failure(BundleTexts.Get("BundleScanner_NoActiveDocument")));

            // Backslashes are doubled because the path goes inside a LISP string literal, so
            // C:\b\x.dll becomes C:\\b\\x.dll.
            var escaped = dllPath.Replace("\\", "\\\\");
            // The command is only queued, so success is reported without knowing whether NETLOAD
            // itself worked; the flags activate the document, do not wrap up an inactive one, and
            // do not echo the command.
            doc.SendStringToExecute($"(command \"NETLOAD\" \"{escaped}\")\n", true, false, false);
            Log($"NETLOAD sent for: {dllPath}");
            return Task.FromResult(BundleLoadResult.Success(dllPath, requiresRestart: true));
        }
        catch (Exception ex)
        {
            Log($"NETLOAD failed: {ex.Message}");
            return Task.FromResult(
                BundleLoadResult.Failure(BundleTexts.Format("BundleScanner_LoadErrorFmt", ex.Message)));
        }
    }

    /// <summary>
    /// Checks whether a .NET assembly is loaded in the current domain (no Win32, no NETLOAD).
    /// Matches by AssemblyName.Name first (fast), then by normalized path.
    /// </summary>
    public bool IsAssemblyLoaded(string assemblyNameOrPath)
    {
        if (string.IsNullOrEmpty(assemblyNameOrPath))
            return false;

        // The file name without extension is compared with assembly simple names; "C:\b\Foo.dll"
        // and "Foo" both give "Foo".
        var nameFromFile = Path.GetFileNameWithoutExtension(assemblyNameOrPath);

        string? normalizedPath = null;
        try
        {
            // Path matching is attempted only for rooted input; a bare name relies on the name
            // check alone.
            if (Path.IsPathRooted(assemblyNameOrPath))
                normalizedPath = Path.GetFullPath(assemblyNameOrPath);
        }
        catch { /* invalid path */ }

        return AppDomain.CurrentDomain.GetAssemblies().Any(a =>
        {
            // An assembly that throws while being inspected counts as not matching instead of
            // failing the whole check.
            try
            {
                // Fast path: assembly name matches
                if (string.Equals(a.GetName().Name, nameFromFile, StringComparison.OrdinalIgnoreCase))
                    return true;

                // Secondary path: same file path
                if (normalizedPath is not null && !a.IsDynamic)
                {
                    // Dynamic assemblies are excluded before this point because they have no file
                    // location.
                    var location = a.Location;
                    if (!string.IsNullOrEmpty(location) &&
                        string.Equals(Path.GetFullPath(location), normalizedPath, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
            catch { return false; }
        });
    }

    private static string? GetCurrentAutoCADSeries()
    {
        try
        {
            var version = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version;
            // Builds the series from the application version, so Major 24 and Minor 3 give
            // "R24.3"; any failure to read the version returns null.
            return $"R{version.Major}.{version.Minor}";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to "AutoCAD" when product detection yields null.
    /// </summary>
    private static string? GetCurrentPlatform() => ProductDetector.DetectProduct() ?? "AutoCAD";

    private static bool IsComponentCompatible(
        string? componentPlatform,
        string? seriesMin,
        string? seriesMax,
        string? currentSeries,
        string? currentPlatform)
    {
        // A missing platform on either side skips the platform test.
        if (!string.IsNullOrEmpty(componentPlatform) && !string.IsNullOrEmpty(currentPlatform))
        {
            if (!IsPlatformCompatible(componentPlatform, currentPlatform))
                return false;
        }

        // Without a known current series the range cannot be checked, so the component is
        // accepted.
        if (string.IsNullOrEmpty(currentSeries))
            return true;

        // Both bounds are inclusive: with SeriesMin "R24.0" and current "R24.3", 24.3 is not below
        // 24.0, so the component passes.
        if (!string.IsNullOrEmpty(seriesMin) && CompareSeriesVersions(currentSeries, seriesMin) < 0)
            return false;

        if (!string.IsNullOrEmpty(seriesMax) && CompareSeriesVersions(currentSeries, seriesMax) > 0)
            return false;

        return true;
    }

    private static bool IsPlatformCompatible(string componentPlatform, string currentPlatform)
    {
        // The platform attribute may list several products separated by '|'; any one matching part
        // is enough.
        foreach (var part in componentPlatform.Split('|'))
        {
            var normalized = part.Trim();
            if (!string.IsNullOrEmpty(normalized))
            {
                // Each part is normalized before comparison; when normalization gives null, the
                // trimmed text is used instead.
                var canonical = ProductNameMatcher.NormalizeProductName(normalized) ?? normalized;
                if (string.Equals(canonical, currentPlatform, StringComparison.OrdinalIgnoreCase))
                    return true;

                // A wildcard "AutoCAD*" part accepts every current platform.
                if (string.Equals(canonical, "AutoCAD*", StringComparison.OrdinalIgnoreCase))
                    return true;

                // A plain AutoCAD requirement is also accepted on the one derived platform named
                // in this check.
                if (string.Equals(canonical, "AutoCAD", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(currentPlatform, "Civil3D", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    private static int CompareSeriesVersions(string a, string b)
    {
        var va = ParseSeriesVersion(a);
        var vb = ParseSeriesVersion(b);
        return va.CompareTo(vb);
    }

    private static double ParseSeriesVersion(string series)
    {
        if (string.IsNullOrEmpty(series))
            return 0;

        // The leading R is trimmed and the rest is parsed with invariant culture, so "R24.3" gives
        // 24.3 whatever the system decimal separator; unparsable text counts as 0.
        if (double.TryParse(series.TrimStart('R', 'r'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        return 0;
    }

    /// <summary>
    /// Resolves the DLL/module path relative to the bundle. ModuleName may be "./foo.dll" or "foo.dll".
    /// </summary>
    private static string? ResolveDllPath(string bundlePath, string moduleName)
    {
        if (string.IsNullOrEmpty(moduleName))
            return null;

        // Trimming leading dots and separators turns "./Contents/foo.dll" into "Contents\foo.dll"
        // on Windows before it is joined to the bundle path.
        var normalized = moduleName.Replace('/', Path.DirectorySeparatorChar)
            .TrimStart('.', Path.DirectorySeparatorChar);

        var combined = Path.Combine(bundlePath, normalized);

        // The absolute path produced here is what IsAssemblyLoaded later compares against assembly
        // locations.
        return Path.GetFullPath(combined);
    }

    private static string InferAppType(string moduleName)
    {
        var ext = Path.GetExtension(moduleName);

        if (string.Equals(ext, ".dll", StringComparison.OrdinalIgnoreCase))
            return ".Net";

        if (string.Equals(ext, ".arx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".dbx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".crx", StringComparison.OrdinalIgnoreCase))
            return "ObjectARX";

        if (string.Equals(ext, ".vlx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".fas", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".lsp", StringComparison.OrdinalIgnoreCase))
            return "Lisp";

        if (string.Equals(ext, ".cuix", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".cui", StringComparison.OrdinalIgnoreCase))
            return "Customization";

        // Any other extension, or none, is treated as .Net.
        return ".Net";
    }

    private static List<string> ParseCommands(XElement componentEntry)
    {
        var results = new List<string>();
        var commandsElement = componentEntry.Element("Commands");
        if (commandsElement is null)
            return results;

        foreach (var cmd in commandsElement.Elements("Command"))
        {
            // Only the Global command name is collected; commands without it are skipped.
            var global = cmd.Attribute("Global")?.Value;
            if (!string.IsNullOrEmpty(global))
                results.Add(global);
        }

        return results;
    }

    private static bool ParseBoolAttribute(XElement element, string attributeName)
    {
        var value = element.Attribute(attributeName)?.Value;
        return string.Equals(value, "True", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "1", StringComparison.Ordinal);
    }

    private static Guid? TryParseGuid(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        return Guid.TryParse(value, out var guid) ? guid : null;
    }

    private static string StripBundleSuffix(string folderName)
    {
        return folderName.EndsWith(BundleSuffix, StringComparison.OrdinalIgnoreCase)
            ? folderName[..^BundleSuffix.Length]
            : folderName;
    }

    private static BundleInfo CreateInvalidBundle(
        string folderName,
        string bundlePath,
        bool isAutoloadEnabled,
        bool isSelfBundle,
        string manifestError)
    {
        // Invalid entries keep the autoload and self flags so they can still be listed and
        // toggled, but leave the manifest metadata fields unset.
        return new BundleInfo
        {
            BundleFolderName = folderName,
            BundlePath = bundlePath,
            DisplayName = StripBundleSuffix(folderName),
            IsAutoloadEnabled = isAutoloadEnabled,
            IsSelfBundle = isSelfBundle,
            HasValidManifest = false,
            ManifestError = manifestError
        };
    }

    private static async Task RenameFileWithRetryAsync(string oldPath, string newPath, CancellationToken ct)
    {
        // Each attempt checks cancellation first; an IOException on the last attempt is not caught
        // and reaches the caller.
        for (var attempt = 1; attempt <= RenameMaxRetries; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // overwrite: true lets the rename succeed when both manifest names already exist
                // in the folder.
                File.Move(oldPath, newPath, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < RenameMaxRetries)
            {
                // The delay also honours cancellation.
                await Task.Delay(RenameRetryDelayMs, ct);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial is not retried: it goes straight to the elevated attempt, and if
                // that fails a localized UnauthorizedAccessException replaces the original one.
                if (TryRenameElevated(oldPath, newPath))
                    return;

                throw new UnauthorizedAccessException(
                    BundleTexts.Format("BundleScanner_NoRightsFmt", Path.GetFileName(oldPath)));
            }
        }
    }

    /// <summary>
    /// Renames after UAC prompt (verb=runas).
    /// </summary>
    private static bool TryRenameElevated(string oldPath, string newPath)
    {
        try
        {
            var oldEscaped = EscapePowerShellLiteral(oldPath);
            var newEscaped = EscapePowerShellLiteral(newPath);

            // UseShellExecute must be true for the runas verb to take effect; both paths go into
            // single-quoted PowerShell literals after escaping.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments =
                    $"-NoProfile -NonInteractive -Command \"Move-Item -LiteralPath '{oldEscaped}' -Destination '{newEscaped}' -Force\"",
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var proc = Process.Start(psi);
            if (proc == null)
                return false;

            // Waits up to 10 seconds; if the process has not exited by then, reading ExitCode
            // throws and the catch returns false.
            proc.WaitForExit(10000);
            // Success needs both a zero exit code and the target file present afterwards.
            return proc.ExitCode == 0 && File.Exists(newPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Escapes a value for a PowerShell single-quoted literal (PowerShell also treats
    /// the typographic single quotes as quote characters).
    /// </summary>
    private static string EscapePowerShellLiteral(string value)
    {
        // Each quote character is doubled inside a single-quoted literal, so a'b becomes a''b.
        return value.Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B");
    }

    private void Log(string message)
    {
        // Messages go out at debug level with a class prefix.
        _logger?.Debug($"[BundleScanner] {message}");
    }
}
