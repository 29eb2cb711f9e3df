/*
 * Gathers a read-only diagnostic snapshot of the machine: AutoCAD hosts registered in HKLM, bundle
 * folders under the configured roots, their PackageContents.xml entries and module files, and
 * which installed hosts those entries cover. Collect builds each section through an injected
 * EnvironmentSnapshotSources and wraps each area in a Measured result, so a failure is recorded as
 * text instead of aborting the whole snapshot. Host-gap analysis runs last because it needs both
 * the host list and the parsed entries, and it writes per-entry coverage back into the bundle
 * model. Serialize fixes the JSON formatting, and WriteBesideLogs puts the result in the sources'
 * log directory. The static helpers for release ordinals, platform tokens and profile-path
 * collapsing are public so other readers can apply the same rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Diagnostics
{
    /// <summary>
    /// Measures this computer's AutoCAD hosts and our own bundle payload, in a single pass.
    ///
    /// Records which hosts are installed, which of them our published bundles actually cover, and the
    /// shape of the bundle trees.
    ///
    /// READ-ONLY: nothing here writes into a bundle or the registry; the only file written is the snapshot.
    /// </summary>
    public sealed class EnvironmentSnapshotCollector
    {
        // HKLM\SOFTWARE\Autodesk\AutoCAD carries an open-ended set of R<release> keys, each with
        // localized product subkeys where the display name lives.
        private const string AutoCadRoot = @"SOFTWARE\Autodesk\AutoCAD";

        // The stub module whose presence marks a bundle as ours.
        private const string StubHostModuleName = "IxveLor.SDK.Stub.dll";

        // The bundle manifest.
        private const string ManifestFileName = "PackageContents.xml";

        /// <summary>
        /// Local name of the package element; the manifest readers accept it either as the document
        /// root or as a direct child of the root.
        /// </summary>
        private const string ApplicationPackageElement = "ApplicationPackage";

        /// <summary>
        /// Every descendant with this local name becomes one manifest entry. Matching by local name
        /// means any XML namespace on the element is ignored.
        /// </summary>
        private const string RuntimeRequirementsElement = "RuntimeRequirements";

        /// <summary>
        /// Returned by PlatformTokenFor for product names that match VerticalProductPattern but do
        /// not contain "AutoCAD".
        /// </summary>
        private const string VerticalPlatformToken = "VERTICAL";

        /// <summary>Where a collected snapshot is written beside the installer logs.</summary>
        public const string SnapshotFileName = "environment-snapshot.json";

        /// <summary>
        /// Supplies the clock, the log directory, the bundle roots and the host reader, so tests
        /// can replace each machine-dependent input.
        /// </summary>
        private readonly EnvironmentSnapshotSources _sources;

        /// <summary>
        /// Uses the default sources for the running machine.
        /// </summary>
        public EnvironmentSnapshotCollector()
            : this(EnvironmentSnapshotSources.Default())
        {
        }

        public EnvironmentSnapshotCollector(EnvironmentSnapshotSources sources)
        {
            ArgumentNullException.ThrowIfNull(sources);

            _sources = sources;
        }

        /// <summary>Measures the host and payload facts. An unreadable area is recorded as such.</summary>
        public EnvironmentSnapshot Collect()
        {
            // Hosts and Bundles are measured independently. PanelVersion, OsVersion and
            // ProcessArchitecture become null when unreadable instead of throwing.
            EnvironmentSnapshot snapshot = new EnvironmentSnapshot
            {
                CollectedAtUtc = _sources.UtcNow(),
                PanelVersion = ReadPanelVersion(),
                OsVersion = TryMeasure(static () => RuntimeInformation.OSDescription),
                ProcessArchitecture = TryMeasure(static () => RuntimeInformation.ProcessArchitecture.ToString()),
                Hosts = CollectHosts(),
                Bundles = CollectBundles()
            };

            // This must run after Hosts and Bundles are set, because it reads both and also fills
            // MatchesInstalledHosts on each entry of our own bundles.
            snapshot.HostsNotCoveredByOurBundle = FindHostGaps(snapshot);

            return snapshot;
        }

        /// <summary>
        /// Writes the snapshot where the installer logs live, so a support session gets one file to ask for.
        /// The returned path is null when the write could not be performed.
        /// </summary>
        public string? WriteBesideLogs(EnvironmentSnapshot snapshot)
        {
            ArgumentNullException.ThrowIfNull(snapshot);

            try
            {
                // CreateDirectory succeeds when the folder already exists, so repeated writes
                // overwrite the same snapshot file.
                _ = Directory.CreateDirectory(_sources.LogDirectory);

                string path = Path.Combine(_sources.LogDirectory, SnapshotFileName);
                // Only IO and access-denied failures turn into a null return. Any other exception
                // raised while writing reaches the caller.
                File.WriteAllText(path, Serialize(snapshot));
                return path;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>The model is the serializable form; this is the one place that fixes its formatting.</summary>
        public static string Serialize(EnvironmentSnapshot snapshot)
        {
            ArgumentNullException.ThrowIfNull(snapshot);

            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            return JsonSerializer.Serialize(snapshot, options);
        }

        private Measured<AutoCadHostInfo> CollectHosts()
        {
            try
            {
                // Any exception from the injected host reader becomes a Failed result whose
                // message names the registry root, the exception type and its message.
                return Measured<AutoCadHostInfo>.Of(_sources.ReadHosts());
            }
            catch (Exception exception)
            {
                return Measured<AutoCadHostInfo>.Failed(AutoCadRoot + @" could not be read: " + exception.GetType().Name
                    + ": " + exception.Message);
            }
        }

        /// <summary>Reads the AutoCAD hosts registered on this machine; an unreadable hive yields an empty list.</summary>
        public static IReadOnlyList<AutoCadHostInfo> ReadInstalledHosts()
        {
            try
            {
                return ReadInstalledHostsCore();
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                // Diagnostics never throws; an unreadable HKLM hive must not break the snapshot.
                return Array.Empty<AutoCadHostInfo>();
            }
        }

        /// <summary>
        /// Walks AutoCadRoot\R*\&lt;subkey&gt; and adds one host for each subkey that has a product
        /// name. A release with two language subkeys therefore yields two hosts with the same
        /// ReleaseCode. Exceptions are not caught here; ReadInstalledHosts catches them.
        /// </summary>
        internal static List<AutoCadHostInfo> ReadInstalledHostsCore()
        {
            List<AutoCadHostInfo> hosts = new List<AutoCadHostInfo>();

            using (RegistryKey? autocadKey = Registry.LocalMachine.OpenSubKey(AutoCadRoot))
            {
                if (autocadKey == null)
                {
                    // A missing AutoCAD root key means no hosts are installed. It is returned as
                    // an empty list, not as a failure.
                    return hosts;
                }

                foreach (string releaseKeyName in autocadKey.GetSubKeyNames())
                {
                    if (!LooksLikeReleaseKey(releaseKeyName))
                    {
                        continue;
                    }

                    using RegistryKey? releaseKey = autocadKey.OpenSubKey(releaseKeyName);
                    if (releaseKey == null)
                    {
                        continue;
                    }

                    // Each subkey of a release is treated as a product key whatever its name.
                    // Subkeys without a usable product name are dropped below.
                    foreach (string valueName in releaseKey.GetSubKeyNames())
                    {
                        using RegistryKey? localeKey = releaseKey.OpenSubKey(valueName);
                        if (localeKey == null)
                        {
                            continue;
                        }

                        // Accept either value name for the product's display name.
                        string? productName = localeKey.GetValue("ProductLatest") as string
                            ?? localeKey.GetValue("ProductLatestValue") as string;
                        if (string.IsNullOrWhiteSpace(productName))
                        {
                            continue;
                        }

                        // InstallPath falls back from ProductLatestPath to ProductLatestUserPath.
                        // RegistryKey records the full path of the subkey so support can locate
                        // the source of each host.
                        hosts.Add(new AutoCadHostInfo
                        {
                            ReleaseCode = releaseKeyName,
                            ProductName = productName,
                            MarketingYear = localeKey.GetValue("MarketingYear") as string,
                            BuildVersion = localeKey.GetValue("VersionLatest") as string,
                            InstallPath = localeKey.GetValue("ProductLatestPath") as string
                                ?? localeKey.GetValue("ProductLatestUserPath") as string,
                            PlatformToken = PlatformTokenFor(productName),
                            RegistryKey = @"HKEY_LOCAL_MACHINE\" + AutoCadRoot + @"\" + releaseKeyName + @"\" + valueName
                        });
                    }
                }

                return hosts;
            }
        }

        /// <summary>
        /// "AutoCAD 2014 - English" reads as PCWIN; a recognised vertical product gets the vertical token.
        /// </summary>
        public static string? PlatformTokenFor(string productName)
        {
            if (string.IsNullOrWhiteSpace(productName))
            {
                return null;
            }

            // This test runs first, so any name containing "AutoCAD" in any case gets PCWIN even
            // when it also holds a vertical keyword. For example, "AutoCAD Electrical 2020" yields
            // PCWIN.
            if (productName.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "PCWIN";
            }

            // The match is a substring search, so a keyword anywhere in the name counts. A name
            // that matches neither rule gets null, and EntryCoversHost then skips the platform
            // check for that host.
            return VerticalProductPattern.IsMatch(productName) ? VerticalPlatformToken : null;
        }

        /// <summary>
        /// Requires at least four characters, a leading R in either case, a digit next and a dot
        /// anywhere. "R20.0" passes; "R2" and "Rx.1" do not.
        /// </summary>
        private static bool LooksLikeReleaseKey(string name)
        {
            // R<major>.<minor>, e.g. "R20.0", "R18.2".
            return name.Length >= 4
                && (name[0] == 'R' || name[0] == 'r')
                && char.IsDigit(name[1])
                && name.Contains('.', StringComparison.Ordinal);
        }

        /// <summary>
        /// Scans each configured root for direct child folders whose names end in .bundle. Roots
        /// that do not exist are skipped without a failure.
        /// </summary>
        private Measured<BundleInfo> CollectBundles()
        {
            List<BundleInfo> bundles = new List<BundleInfo>();
            List<string> failures = new List<string>();

            foreach (BundleRoot root in _sources.BundleRoots)
            {
                try
                {
                    if (!Directory.Exists(root.Path))
                    {
                        continue;
                    }

                    foreach (string directory in Directory.GetDirectories(root.Path, "*.bundle"))
                    {
                        bundles.Add(ReadBundle(root.Location, directory));
                    }
                }
                catch (Exception exception)
                {
                    // An unreadable root records its location and error, and the loop goes on to
                    // the remaining roots.
                    failures.Add(root.Location + @": " + exception.GetType().Name + @": " + exception.Message);
                }
            }

            // If any root failed, the whole list is returned as Failed and the bundles read from
            // other roots are not kept. FindHostGaps then reports Nothing.
            return failures.Count > 0
                ? Measured<BundleInfo>.Failed(@"Unreadable: " + string.Join(@"; ", failures))
                : Measured<BundleInfo>.Of(bundles);
        }

        private BundleInfo ReadBundle(string location, string directory)
        {
            BundleInfo bundle = new BundleInfo
            {
                Location = location,
                Name = Path.GetFileName(directory),
                Path = Collapse(directory)
            };

            // Stubs are found before ownership is decided. A bundle counts as ours if it holds the
            // stub module anywhere below it, or if its folder name starts with
            // ManifestDerivedHosts.BundleIdPrefix.
            bundle.Stubs = FindStubs(directory);
            bundle.IsOurs = bundle.Stubs.Items.Count > 0
                || bundle.Name.StartsWith(ManifestDerivedHosts.BundleIdPrefix, StringComparison.OrdinalIgnoreCase);

            string manifestPath = Path.Combine(directory, ManifestFileName);
            bundle.ManifestPresent = File.Exists(manifestPath);

            // A bundle without a manifest gets an empty but measured entry list. This keeps it
            // distinct from a bundle whose manifest failed to parse.
            if (!bundle.ManifestPresent)
            {
                bundle.Entries = Measured<ManifestEntryInfo>.Of(new List<ManifestEntryInfo>());
                return bundle;
            }

            try
            {
                // Parse and IO errors, including malformed XML, mark only this bundle's entries as
                // Failed.
                bundle.Entries = ReadManifest(manifestPath, directory, bundle);
            }
            catch (Exception exception)
            {
                bundle.Entries = Measured<ManifestEntryInfo>.Failed(exception.GetType().Name + @": " + exception.Message);
            }

            return bundle;
        }

        /// <summary>
        /// Reads the manifest's package attributes into the bundle and returns its entries.
        /// </summary>
        private static Measured<ManifestEntryInfo> ReadManifest(string manifestPath, string directory, BundleInfo bundle)
        {
            XDocument document = XDocument.Load(manifestPath);
            // Uses the root when it is ApplicationPackage; otherwise it looks for that element as
            // a direct child of the root. If neither exists, a Failed result is returned.
            XElement? root = document.Root?.Name.LocalName == ApplicationPackageElement
                ? document.Root
                : document.Root?.Element(XName.Get(ApplicationPackageElement));

            if (root == null)
            {
                return Measured<ManifestEntryInfo>.Failed(@"PackageContents.xml has no ApplicationPackage.");
            }

            // The explicit string casts return null for missing attributes instead of throwing.
            bundle.AppVersion = (string?)root.Attribute("AppVersion");
            bundle.ProductCode = (string?)root.Attribute("ProductCode");
            bundle.UpgradeCode = (string?)root.Attribute("UpgradeCode");

            // IsOurs is passed down so the scan for host-owned assemblies runs only for our own
            // bundles.
            return ReadManifestEntries(root, directory, bundle.IsOurs);
        }

        /// <summary>
        /// Entries keep document order. Every RuntimeRequirements element at any depth under the
        /// package becomes one entry.
        /// </summary>
        private static Measured<ManifestEntryInfo> ReadManifestEntries(XElement root, string directory, bool hostGapApplies)
        {
            return Measured<ManifestEntryInfo>.Of(root.Descendants()
                .Where(static element => element.Name.LocalName == RuntimeRequirementsElement)
                .Select(element => ReadEntry(element, directory, hostGapApplies))
                .ToList());
        }

        /// <summary>
        /// Reads one PackageContents.xml's entries in their published order, without the host-gap analysis.
        /// This is the same document <see cref="ReadBundle" /> sees.
        /// </summary>
        public static Measured<ManifestEntryInfo> ReadManifestEntries(string bundleDir)
        {
            ArgumentNullException.ThrowIfNull(bundleDir);

            string manifestPath = Path.Combine(bundleDir, ManifestFileName);
            // A missing manifest gives an empty measured list, the same result ReadBundle records.
            if (!File.Exists(manifestPath))
            {
                return Measured<ManifestEntryInfo>.Of(new List<ManifestEntryInfo>());
            }

            try
            {
                XDocument document = XDocument.Load(manifestPath);
                XElement? root = document.Root?.Name.LocalName == ApplicationPackageElement
                    ? document.Root
                    : document.Root?.Element(XName.Get(ApplicationPackageElement));

                if (root == null)
                {
                    return Measured<ManifestEntryInfo>.Failed(@"PackageContents.xml has no ApplicationPackage.");
                }

                // The host-owned assembly scan runs for every module here, because this overload
                // makes no ownership test.
                return ReadManifestEntries(root, bundleDir, hostGapApplies: true);
            }
            catch (Exception exception)
            {
                return Measured<ManifestEntryInfo>.Failed(exception.GetType().Name + @": " + exception.Message);
            }
        }

        private static ManifestEntryInfo ReadEntry(XElement element, string directory, bool hasOurBundle)
        {
            ManifestEntryInfo entry = new ManifestEntryInfo
            {
                AppName = (string?)element.Attribute("AppName"),
                ModuleName = (string?)element.Attribute("ModuleName"),
                AppType = (string?)element.Attribute("AppType"),
                LoadOnAutoCadStartup = (string?)element.Attribute("LoadOnAutoCADStartup")
            };

            // Only the first Version element under the entry is read. Any further ranges are
            // ignored. Without one, the range is the entry's own attributes, where the other
            // PackageContents readers (BundleScanner, PackageContentsModules) find it.
            XElement? version = element.Descendants().FirstOrDefault(static e => e.Name.LocalName == "Version") ?? element;
            if (version != null)
            {
                // Attributes missing on the chosen element leave these fields null.
                // EntryCoversHost treats a null bound as open.
                entry.Os = (string?)version.Attribute("OS");
                entry.SeriesMin = (string?)version.Attribute("SeriesMin");
                entry.SeriesMax = (string?)version.Attribute("SeriesMax");

                string? platform = (string?)version.Attribute("Platform");
                // Tokens are split on '|', trimmed, and emptied tokens are dropped. For example,
                // "PCWIN| VERTICAL |" yields PCWIN and VERTICAL.
                if (!string.IsNullOrWhiteSpace(platform))
                {
                    // The platform attribute may list several tokens separated by '|'.
                    entry.Platforms.AddRange(platform.Split('|', StringSplitOptions.RemoveEmptyEntries)
                        .Select(static token => token.Trim())
                        .Where(static token => token.Length > 0));
                }
            }

            // The module is resolved relative to the bundle folder, not relative to the manifest's
            // own subfolder.
            entry.Module = ResolveModule(entry.ModuleName, directory, hasOurBundle);

            return entry;
        }

        // Module paths may use forward slashes and a leading "./"; both are normalised here.
        private static ModuleFacts? ResolveModule(string? moduleName, string bundleDir, bool hasOurBundle)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                return null;
            }

            // For example, "./Contents/Win64/App.dll" becomes Contents\Win64\App.dll on Windows.
            // TrimStart removes every leading dot and separator, so a leading "../" is removed as
            // well.
            string relative = moduleName.Replace('/', Path.DirectorySeparatorChar).TrimStart('.', Path.DirectorySeparatorChar);
            string resolved = Path.Combine(bundleDir, relative);

            ModuleFacts facts = new ModuleFacts
            {
                ResolvedPath = Collapse(resolved),
                Exists = File.Exists(resolved)
            };

            // A missing file still returns its resolved path with Exists false, so the gap shows
            // in the snapshot.
            if (!facts.Exists)
            {
                return facts;
            }

            facts.SizeBytes = TryFileSize(resolved);
            // A failure to read the version becomes null instead of failing the entry.
            facts.FileVersion = TryMeasure(() => FileVersionInfo.GetVersionInfo(resolved).FileVersion);

            if (!hasOurBundle)
            {
                return facts;
            }

            string? moduleDirectory = Path.GetDirectoryName(resolved);
            if (moduleDirectory == null)
            {
                return facts;
            }

            try
            {
                // Looks only at .dll files directly in the module's folder, not in subfolders. It
                // keeps the names found in OwnedHostAssemblies, compared case-insensitively, and
                // sorts them for stable output.
                facts.ForeignHostAssemblies = Measured<string>.Of(Directory.GetFiles(moduleDirectory, "*.dll")
                    .Select(Path.GetFileName)
                    .Where(static name => name != null && OwnedHostAssemblies.Contains(name))
                    .Select(static name => name!)
                    .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList());
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                facts.ForeignHostAssemblies = Measured<string>.Failed(exception.GetType().Name + @": " + exception.Message);
            }

            return facts;
        }

        private static Measured<FileFacts> FindStubs(string directory)
        {
            try
            {
                // Searches the whole bundle tree for the stub module. Sorting the paths keeps the
                // output stable across runs.
                return Measured<FileFacts>.Of(Directory
                    .GetFiles(directory, StubHostModuleName, SearchOption.AllDirectories)
                    .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase)
                    .Select(static path => new FileFacts
                    {
                        Path = Collapse(path),
                        Version = TryMeasure(() => FileVersionInfo.GetVersionInfo(path).FileVersion),
                        SizeBytes = TryFileSize(path)
                    })
                    .ToList());
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return Measured<FileFacts>.Failed(exception.GetType().Name + @": " + exception.Message);
            }
        }

        /// <summary>
        /// Release codes of installed hosts that no entry of our own bundles covers. Each of our entries
        /// also records which installed hosts it covers.
        /// </summary>
        private static Measured<string> FindHostGaps(EnvironmentSnapshot snapshot)
        {
            // If either host or bundle reading failed, coverage cannot be judged. The result is
            // then Nothing, and MatchesInstalledHosts is left unset on every entry.
            if (!snapshot.Hosts.IsMeasured || !snapshot.Bundles.IsMeasured)
            {
                return Measured<string>.Nothing();
            }

            // Collects the release codes that at least one of our entries covers. The return value
            // is every installed code outside this set.
            HashSet<string> missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Bundles whose manifest failed to parse are skipped, so the hosts they would cover
            // count as uncovered.
            foreach (BundleInfo bundle in snapshot.Bundles.Items.Where(static b => b.IsOurs && b.Entries.IsMeasured))
            {
                foreach (ManifestEntryInfo entry in bundle.Entries.Items)
                {
                    // Distinct is needed because one release appears once per product subkey.
                    List<string> covered = snapshot.Hosts.Items
                        .Where(host => EntryCoversHost(entry, host))
                        .Select(static host => host.ReleaseCode)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(static code => code, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    entry.MatchesInstalledHosts = Measured<string>.Of(covered);

                    foreach (string code in covered)
                    {
                        missing.Add(code);
                    }
                }
            }

            // For example, with hosts R23.1 and R24.0 and one entry whose SeriesMin is R24.0, only
            // R24.0 is covered and the result is ["R23.1"]. When none of the bundles is ours,
            // every installed code is returned.
            return Measured<string>.Of(snapshot.Hosts.Items
                .Select(static host => host.ReleaseCode)
                .Where(code => !missing.Contains(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static code => code, StringComparer.OrdinalIgnoreCase)
                .ToList());
        }

        /// <summary>
        /// Whether one manifest Version range can autoload into one installed host.
        ///
        /// SeriesMin/SeriesMax are compared on the ordinal axis R<major>.<minor> with
        /// ordinal = major + minor/1000. Platform is checked only when the host has a token.
        /// </summary>
        public static bool EntryCoversHost(ManifestEntryInfo entry, AutoCadHostInfo host)
        {
            ArgumentNullException.ThrowIfNull(entry);
            ArgumentNullException.ThrowIfNull(host);

            // A platform mismatch rejects the host only when both sides name a platform. An entry
            // without platforms, or a host with a null token, goes on to the range check.
            if (entry.Platforms.Count > 0
                && host.PlatformToken != null
                && !entry.Platforms.Contains(host.PlatformToken, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            // A host release code that cannot be parsed is never covered.
            double? ordinal = ReleaseOrdinal(host.ReleaseCode);
            if (ordinal == null)
            {
                return false;
            }

            // A missing or unparsable bound is treated as open. An entry with neither bound
            // therefore covers every release that passes the platform check.
            double? min = ReleaseOrdinal(entry.SeriesMin);
            if (min != null && ordinal < min)
            {
                return false;
            }

            double? max = ReleaseOrdinal(entry.SeriesMax);
            // Both bounds are inclusive. Host R23.1 is 23.001, so an entry from R23.0 (23.0) to
            // R24.0 (24.0) covers it.
            return max == null || ordinal <= max;
        }

        private static double? ReleaseOrdinal(string? release)
        {
            if (string.IsNullOrWhiteSpace(release))
            {
                return null;
            }

            string trimmed = release.Trim();
            // Strips one leading R in either case before parsing the numbers.
            if (trimmed.Length > 1 && (trimmed[0] == 'R' || trimmed[0] == 'r'))
            {
                trimmed = trimmed.Substring(1);
            }

            // For example, "R18.2" gives 18 + 2/1000 = 18.002 and "R20" gives 20.0. Minor is read
            // as an integer, so "R18.10" is 18.010 and sorts after 18.002.
            string[] parts = trimmed.Split('.');
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int major))
            {
                return null;
            }

            int minor = 0;
            if (parts.Length > 1)
            {
                // An unparsable minor such as "R20.x" leaves minor at 0, because TryParse sets its
                // output to 0 on failure. Any parts after the second are ignored.
                _ = int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minor);
            }

            // This scale keeps releases in order only while minor stays below 1000.
            return major + minor / 1000.0;
        }

        private static string? ReadPanelVersion()
        {
            // Prefers the entry assembly and falls back to this library's assembly when there is
            // none. A missing version, or any exception, gives null.
            return TryMeasure(static () => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
                .GetName().Version?.ToString());
        }

        private static long? TryFileSize(string path)
        {
            try
            {
                // Only IO and access errors become null here. Other exception types propagate,
                // unlike TryMeasure.
                return new FileInfo(path).Length;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the user's profile folder at the start of a path with %USERPROFILE%, so paths in the
        /// snapshot stay diagnosable without carrying the user name.
        /// </summary>
        public static string? Collapse(string? path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(profile) || !path.StartsWith(profile, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            return "%USERPROFILE%" + path.Substring(profile.Length);
        }

        /// <summary>
        /// Catches every exception except OutOfMemoryException and returns null, so a single
        /// unreadable fact does not abort collection.
        /// </summary>
        private static string? TryMeasure(Func<string?> read)
        {
            try
            {
                return read();
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                return null;
            }
        }

        // Host-owned assembly names; an entry here found inside one of our payloads is reported.
        private static readonly HashSet<string> OwnedHostAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AcCui.dll",
            "AcCuiInfo.dll",
            "AcWinApp.dll",
            "AcWindows.dll",
            "accoremgd.dll",
            "acdbmgd.dll",
            "acmgd.dll",
            "adui19.dll",
            "adui21.dll",
            "adui25.dll",
            "adui27.dll",
            "Autodesk.AutoCAD.Interop.dll",
            "Autodesk.AutoCAD.Interop.Common.dll",
            "Autodesk.AutoCAD.Logging.dll",
            "Autodesk.GDS.ElecCore.UI.dll",
            "Autodesk.GDS.ElecCore.UI.NewGraph.dll",
            "ElecUI.Shared.dll",
            "Media3D.Components.dll"
        };

        /// <summary>
        /// Case-insensitive, culture-invariant substring match on these keywords. PlatformTokenFor
        /// applies it only when the name lacks "AutoCAD".
        /// </summary>
        private static readonly Regex VerticalProductPattern = new Regex(
            @"(mep|electrical|map|civil3d|plant3d|mechanical|aecbase|archdesktop)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
