/*
 * Builds an installation health report from measurements that only come through the injected
 * environment. Check first measures the platform bundle directory. It then runs five bundle
 * checks, whose Broken results become NotMeasured with a reason when that directory was not
 * measured or is disabled by the harness. Seven further checks follow and pass through unchanged.
 * Each check produces one finding through Finding. The manifest checks share TrustedDeclarations,
 * the uninstall and repair checks share ResolveOwn, and path comparisons go through IsSamePath.
 */
using System.Xml;
using System.Xml.Linq;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.Diagnostics;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>
///     Чистый расчет измерений здоровья установки. Измерения собирает
///     <see cref="IInstallationIntegrityEnvironment" />; отсюда нет обращений к
///     реестру, файлам и процессам. Проверка только наблюдает.
/// </summary>
public sealed class InstallationIntegrityChecker
{
    public InstallationIntegrityChecker(IInstallationIntegrityEnvironment environment)
    {
        // Throws ArgumentNullException on null; the environment is the only state, so every Check
        // call measures afresh.
        this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
    }

    private readonly IInstallationIntegrityEnvironment environment;
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AutostartValue = "IxveLor UserPanel";
    private const string ProbeKeyPath = @"Software\IxveLor\UserPanel";
    private const string ProbeValueName = "InstallPath";
    private const string PackageFileName = "PackageContents.xml";
    /// <summary>
    /// Appended to the bundle directory path to name the sibling directory that Host and
    /// DisabledLeftover treat as the harness-disabled bundle.
    /// </summary>
    private const string DisabledSuffix = ".disabled";
    private const string LoaderFileName = "IxveLor.AutoCAD.Plugin.dll";
    /// <summary>
    /// These element and attribute names are matched by local name, so XML namespaces on the
    /// manifest do not affect the match.
    /// </summary>
    private const string ComponentEntryElement = "ComponentEntry";
    private const string RuntimeRequirementsElement = "RuntimeRequirements";
    private const string SeriesMinAttribute = "SeriesMin";
    private const string SeriesMaxAttribute = "SeriesMax";
    /// <summary>
    /// A trailing marker that TrimSubfolderMarker strips from trusted-path entries, e.g. C:\B\...
    /// becomes C:\B before it is compared with the bundle directory.
    /// </summary>
    private const string SubfolderMarker = @"\...";

    /// <summary>Наблюдает и возвращает отчет.</summary>
    public InstallationIntegrityReport Check()
    {
        // Host runs first because ScopeDegraded needs its status to decide how to treat the
        // primary findings.
        var host = Host();
        // The array is built eagerly, so all five bundle measurements happen here regardless of
        // the host outcome; their order is the order they appear in the report.
        var primary = new[]
        {
            PackageDeclaration(),
            ManifestSecurity(),
            LoaderExists(),
            BundleCoversHosts(),
            VersionBinding()
        };

        var findings = new List<InstallationIntegrityFinding> { host };
        // ScopeDegraded may return a lazy Select; AddRange enumerates it at once, so the report
        // holds final values.
        findings.AddRange(ScopeDegraded(host, primary));
        // These checks are not scoped by the host status, so a Broken result here stays Broken
        // even when the bundle directory was not measured.
        findings.AddRange([
            TrustedPath(),
            Autostart(),
            ProbeEndpoint(),
            UninstallRegistration(),
            DisabledLeftover(),
            ForeignBundles(),
            RepairResolvable()
        ]);

        return new InstallationIntegrityReport(findings);
    }

    /// <summary>
    /// Only Broken findings are rewritten; Ok and NotMeasured pass as they are. For example, with
    /// the host NotMeasured, a Broken loader finding with detail d becomes NotMeasured with detail
    /// "the platform bundle directory was not measured (d)".
    /// </summary>
    private static IEnumerable<InstallationIntegrityFinding> ScopeDegraded(
        InstallationIntegrityFinding host, IEnumerable<InstallationIntegrityFinding> primary)
    {
        var reason = ScopeReason(host);
        if (reason is null)
        {
            return primary;
        }

        // The with expression yields a modified copy, keeping the finding's point and path.
        return primary.Select(finding => finding.Status != InstallationIntegrityStatus.Broken
            ? finding
            : finding with
            {
                Status = InstallationIntegrityStatus.NotMeasured,
                Detail = CombineDetail(reason, finding.Detail)
            });
    }

    /// <summary>
    /// Host statuses Ok and Broken give null, which leaves the primary findings untouched.
    /// </summary>
    private static string? ScopeReason(InstallationIntegrityFinding host)
    {
        return host.Status switch
        {
            InstallationIntegrityStatus.NotMeasured => "the platform bundle directory was not measured",
            InstallationIntegrityStatus.DisabledByHarness => "the platform bundle is turned off by the harness",
            _ => null
        };
    }

    /// <summary>
    /// Reason r with previous detail d gives "r (d)"; a null previous detail gives r alone, while
    /// an empty string still gives "r ()".
    /// </summary>
    private static string CombineDetail(string reason, string? previousDetail)
    {
        return previousDetail is not null
            ? reason + " (" + previousDetail + ")"
            : reason;
    }

    /// <summary>
    /// Meant for presences other than Present and Absent; any unlisted value falls to the generic
    /// text.
    /// </summary>
    private static string PresenceDetail(DirectoryPresence presence)
    {
        return presence switch
        {
            DirectoryPresence.AccessDenied => "access to the directory is denied",
            DirectoryPresence.ParentMissing => "the parent directory is missing",
            DirectoryPresence.Unreadable => "the directory could not be read",
            _ => "the state of the directory is unknown"
        };
    }

    /// <summary>
    /// A three-way measurement: an unreadable directory gives NotMeasured, a present one is judged
    /// by whether it has files, and an absent one is checked for its disabled sibling.
    /// </summary>
    private InstallationIntegrityFinding Host()
    {
        var files = environment.PlatformBundleDirectory;
        var presence = environment.ProbeDirectory(files);

        if (presence is not DirectoryPresence.Present and not DirectoryPresence.Absent)
        {
            return Finding(InstallationIntegrityPoint.PlatformBundleDirectory,
                InstallationIntegrityStatus.NotMeasured, files, PresenceDetail(presence));
        }

        if (presence == DirectoryPresence.Present)
        {
            // DirectoryHasFiles returns null when entries could not be determined, which gives
            // NotMeasured; true gives Ok and false gives Broken with detail empty.
            var entered = environment.DirectoryHasFiles(files);
            return entered is null
                    ? Finding(InstallationIntegrityPoint.PlatformBundleDirectory,
                        InstallationIntegrityStatus.NotMeasured, files, "entries not whether to be measured")
                    : entered.Value
                        ? Finding(InstallationIntegrityPoint.PlatformBundleDirectory,
                            InstallationIntegrityStatus.Ok, files)
                        : Finding(InstallationIntegrityPoint.PlatformBundleDirectory,
                            InstallationIntegrityStatus.Broken, files, "empty");
        }

        // Only reached for Absent. A present sibling ending in DisabledSuffix gives
        // DisabledByHarness and reports the sibling path; any other sibling result, including an
        // unreadable one, counts as Broken.
        return environment.ProbeDirectory(files + DisabledSuffix) == DirectoryPresence.Present
            ? Finding(InstallationIntegrityPoint.PlatformBundleDirectory,
                InstallationIntegrityStatus.DisabledByHarness, files + DisabledSuffix, "[INV-ACCEPT-13-5] turned off by the harness")
            : Finding(InstallationIntegrityPoint.PlatformBundleDirectory, InstallationIntegrityStatus.Broken, files, "the bundle is gone and it was enabled");
    }

    /// <summary>
    /// Judges only whether the manifest text can be read, not its content; a null read is Broken
    /// here but NotMeasured in ManifestSecurity and BundleCoversHosts, which read the same file
    /// again.
    /// </summary>
    private InstallationIntegrityFinding PackageDeclaration()
    {
        var manifest = Path.Combine(environment.PlatformBundleDirectory, PackageFileName);
        return environment.ReadText(manifest) is not null
            ? Finding(InstallationIntegrityPoint.PlatformBundleManifest,
                InstallationIntegrityStatus.Ok, manifest)
            : Finding(InstallationIntegrityPoint.PlatformBundleManifest,
                InstallationIntegrityStatus.Broken, manifest, "no package description file");
    }

    /// <summary>
    /// Ok requires at least one ComponentEntry element anywhere in the manifest. Unreadable text or
    /// XML that fails to parse gives NotMeasured, and a parsed manifest with zero entries gives
    /// Broken.
    /// </summary>
    private InstallationIntegrityFinding ManifestSecurity()
    {
        var manifest = Path.Combine(environment.PlatformBundleDirectory, PackageFileName);
        var text = environment.ReadText(manifest);
        if (text is null)
        {
            return Finding(InstallationIntegrityPoint.PlatformBundleManifestDeclaresLoader,
                InstallationIntegrityStatus.NotMeasured, manifest, "the manifest could not become known");
        }

        var built = TrustedDeclarations(text);
        if (built is null)
        {
            return Finding(InstallationIntegrityPoint.PlatformBundleManifestDeclaresLoader,
                InstallationIntegrityStatus.NotMeasured, manifest, "[INV-STRUCT-2-S8] the manifest does not form a document");
        }

        return built.Count > 0
            ? Finding(InstallationIntegrityPoint.PlatformBundleManifestDeclaresLoader,
                InstallationIntegrityStatus.Ok, manifest)
            : Finding(InstallationIntegrityPoint.PlatformBundleManifestDeclaresLoader,
                InstallationIntegrityStatus.Broken, manifest,
                "[INV-STRUCT-3] the manifest declares no proven plug-in");
    }

    /// <summary>
    /// A null result from FindFiles means the enumeration failed, which gives NotMeasured. When
    /// there are matches, the first path found is reported.
    /// </summary>
    private InstallationIntegrityFinding LoaderExists()
    {
        var loader = environment.PlatformBundleDirectory;
        var found = environment.FindFiles(loader, LoaderFileName);
        if (found is null)
        {
            return Finding(InstallationIntegrityPoint.PluginAssembly,
                InstallationIntegrityStatus.NotMeasured, loader, "the contents of the platform bundle could not be enumerated");
        }

        return found.Count > 0
            ? Finding(InstallationIntegrityPoint.PluginAssembly,
                InstallationIntegrityStatus.Ok, found[0])
            : Finding(InstallationIntegrityPoint.PluginAssembly,
                InstallationIntegrityStatus.Broken, loader, $"[INV-STRUCT-3] no {LoaderFileName} in the platform bundle");
    }

    /// <summary>
    /// Both reads happen before the null test. When both fail, the detail names the hosts, since
    /// installed is tested first.
    /// </summary>
    private InstallationIntegrityFinding BundleCoversHosts()
    {
        var manifest = Path.Combine(environment.PlatformBundleDirectory, PackageFileName);
        var installed = environment.InstalledAutoCadReleaseCodes;
        var text = environment.ReadText(manifest);
        if (installed is null || text is null)
        {
            return Finding(InstallationIntegrityPoint.PlatformBundleCoversInstalledHosts,
                InstallationIntegrityStatus.NotMeasured, manifest, installed is null ? "the hosts could not be enumerated" : "the manifest could not become known");
        }

        // An empty host list returns Ok before the manifest is parsed, so a malformed manifest
        // goes unreported here in that case.
        if (installed.Count == 0)
        {
            // Площадка без нашего хоста не имеет к установке претензий.
            return Finding(InstallationIntegrityPoint.PlatformBundleCoversInstalledHosts,
                InstallationIntegrityStatus.Ok, manifest, "no installed hosts");
        }

        var entries = TrustedDeclarations(text);
        if (entries is null)
        {
            return Finding(InstallationIntegrityPoint.PlatformBundleCoversInstalledHosts,
                InstallationIntegrityStatus.NotMeasured, manifest, "[INV-STRUCT-2-S8] the manifest does not form a document");
        }

        // A release code is uncovered when no entry covers it. Duplicates are collapsed
        // case-insensitively, so with installed codes A, B and b and entries covering only A, the
        // detail lists B once.
        var uncovered = installed.Where(code => !entries.Any(entry => Covers(entry, code)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return uncovered.Count == 0
            ? Finding(InstallationIntegrityPoint.PlatformBundleCoversInstalledHosts, InstallationIntegrityStatus.Ok, manifest)
            : Finding(InstallationIntegrityPoint.PlatformBundleCoversInstalledHosts,
                InstallationIntegrityStatus.Broken, manifest,
                "[INV-INSTALL-2] not illuminated: " + string.Join(", ", uncovered));
    }

    /// <summary>
    /// Uses the first direct child named RuntimeRequirements. When the element or either attribute
    /// is missing or blank, that bound is not tested, so an entry without requirements covers every
    /// code that AutoCadSeries.Parse accepts.
    /// </summary>
    private static bool Covers(XElement entry, string releaseCode)
    {
        var requirements = entry.Elements()
            .FirstOrDefault(element => element.Name.LocalName == RuntimeRequirementsElement);
        var seriesMin = requirements?.Attribute(SeriesMinAttribute)?.Value;
        var seriesMax = requirements?.Attribute(SeriesMaxAttribute)?.Value;

        // A code that AutoCadSeries.Parse rejects is never covered, whatever the bounds say.
        if (!AutoCadSeries.Parse(releaseCode).HasValue)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(seriesMin) && !AutoCadSeries.IsAtLeast(releaseCode, seriesMin))
        {
            return false;
        }

        // The lower test passes the release code first and SeriesMin second; the upper test passes
        // SeriesMax first and the release code second.
        return string.IsNullOrWhiteSpace(seriesMax) || AutoCadSeries.IsAtLeast(seriesMax, releaseCode);
    }

    /// <summary>
    /// Only profiles that enforce secure loading are examined. One enforcing profile that lists the
    /// bundle directory is enough for Ok.
    /// </summary>
    private InstallationIntegrityFinding TrustedPath()
    {
        var profiles = environment.AutoCadTrustedPathProfiles;
        var bundle = environment.PlatformBundleDirectory;
        if (profiles is null)
        {
            return Finding(InstallationIntegrityPoint.AutoCadTrustedPath, InstallationIntegrityStatus.NotMeasured, bundle, "the list of trusted ways has not become known");
        }

        var enforcing = profiles.Where(EnforcesSecureLoad).ToList();
        // With no enforcing profile the result is Ok. The detail tells an empty profile list apart
        // from a list where every profile has secure loading off.
        if (enforcing.Count == 0)
        {
            var noticedOfProfile = profiles.Count == 0;
            return Finding(InstallationIntegrityPoint.AutoCadTrustedPath, InstallationIntegrityStatus.Ok, bundle, noticedOfProfile ? "[INV-INSTALL-4-S2] there are no cases as there are no trust models;" : "models are trusted to start upon providing such chart concerning the plug-in " + LoaderFileName);
        }

        // Every path of every enforcing profile is trimmed of the trailing subfolder marker and
        // compared with the bundle directory.
        if (!enforcing.SelectMany(a => a.Paths).Any(a => IsSamePath(TrimSubfolderMarker(a), bundle)))
        {
            return Finding(InstallationIntegrityPoint.AutoCadTrustedPath, InstallationIntegrityStatus.Broken, bundle,
                $"[INV-INSTALL-4-S3] the tracing profile never denotes a record in {enforcing.Count} of the pack profiles; the chart is not trusted" );
        }

        return Finding(InstallationIntegrityPoint.AutoCadTrustedPath, InstallationIntegrityStatus.Ok, bundle);
    }

    /// <summary>
    /// A null SecureLoad counts as enforcing; otherwise only positive levels do. For example null
    /// gives true, 0 gives false, 2 gives true and -1 gives false.
    /// </summary>
    private static bool EnforcesSecureLoad(TrustedPathsOfProfile profile)
    {
        return profile.SecureLoad is not { } level || level > 0;
    }

    /// <summary>
    /// Only the presence of the current-user Run value is tested; its content is not compared with
    /// any path.
    /// </summary>
    private InstallationIntegrityFinding Autostart()
    {
        return environment.ReadCurrentUserValue(RunKeyPath, AutostartValue) is not null
            ? Finding(InstallationIntegrityPoint.AutostartEntry, InstallationIntegrityStatus.Ok, RunKeyPath)
            : Finding(InstallationIntegrityPoint.AutostartEntry, InstallationIntegrityStatus.Broken, RunKeyPath, "no automatic loading of the panel");
    }

    /// <summary>
    /// A missing pointer value is Broken rather than NotMeasured. A present value must name the
    /// same directory as PanelDirectory under IsSamePath; a blank PanelDirectory therefore always
    /// gives Broken.
    /// </summary>
    private InstallationIntegrityFinding ProbeEndpoint()
    {
        var pointed = environment.ReadCurrentUserValue(ProbeKeyPath, ProbeValueName);
        if (pointed is null)
        {
            return Finding(InstallationIntegrityPoint.PanelInstallPathPointer, InstallationIntegrityStatus.Broken, ProbeKeyPath, "the installation path of the panel is not available for reading");
        }
        return IsSamePath(pointed, environment.PanelDirectory)
                ? Finding(InstallationIntegrityPoint.PanelInstallPathPointer,
                    InstallationIntegrityStatus.Ok, pointed)
                : Finding(InstallationIntegrityPoint.PanelInstallPathPointer,
                    InstallationIntegrityStatus.Broken, pointed,
                    "[INV-HEALTH-2] the endpoint points at another installation of the panel, it is falsifiable");
    }

    /// <summary>
    /// Every outcome other than Found takes its status from ResolveOwn, which is always
    /// NotMeasured, so this check never reports Broken.
    /// </summary>
    private InstallationIntegrityFinding UninstallRegistration()
    {
        return ResolveOwn(out var detail) is not null
                ? Finding(InstallationIntegrityPoint.PanelUninstallRegistration,
                    InstallationIntegrityStatus.Ok, environment.PanelDirectory)
                : Finding(InstallationIntegrityPoint.PanelUninstallRegistration,
                    detail.Status, environment.PanelDirectory, detail.Detail);
    }

    /// <summary>
    /// Needs the panel version and at least one loader file. A failed or empty enumeration gives
    /// NotMeasured here, because LoaderExists already reports the empty case.
    /// </summary>
    private InstallationIntegrityFinding VersionBinding()
    {
        var bundle = environment.PlatformBundleDirectory;
        if (!Version.TryParse(environment.PanelVersion, out var expected))
        {
            return Finding(InstallationIntegrityPoint.BundleVersionMatchesPanel, InstallationIntegrityStatus.NotMeasured, bundle, "the panel version is unknown");
        }

        var found = environment.FindFiles(bundle, LoaderFileName);
        if (found is null)
        {
            return Finding(InstallationIntegrityPoint.BundleVersionMatchesPanel, InstallationIntegrityStatus.NotMeasured, bundle, "the contents of the platform bundle could not be enumerated");
        }

        if (found.Count == 0)
        {
            return Finding(InstallationIntegrityPoint.BundleVersionMatchesPanel, InstallationIntegrityStatus.NotMeasured, bundle, $"[INV-STRUCT-3] {LoaderFileName} must arrive in the platform chase in full; in other words the integrity of the loader to the element of the mountain is done;" );
        }

        string? unknownVersion = null;
        // The first loader whose version parses and differs from the panel version returns Broken
        // at once. Loaders with unreadable versions are skipped, and only the first of them is
        // remembered.
        foreach (var loader in found)
        {
            if (!Version.TryParse(environment.FileVersionOf(loader), out var loaded))
            {
                unknownVersion ??= loader;
                continue;
            }
            // Version compares undefined components as lower, so a loader at 1.2 against a panel
            // at 1.2.0 takes this branch.
            if (loaded < expected)
            {
                return Finding(InstallationIntegrityPoint.BundleVersionMatchesPanel,
                    InstallationIntegrityStatus.Broken, loader,
                    $"[INV-AMEND-3-RULE-4-S9] вычисление ведения пользователя {loaded} никогда не ляжет на полюс метаобъекта {expected}");
            }
            if (loaded > expected)
            {
                return Finding(InstallationIntegrityPoint.BundleVersionMatchesPanel,
                    InstallationIntegrityStatus.Broken, loader,
                    $"[INV-HEALTH-2] !'Self recalibration' is disabled. The passport loader {loaded} нива {expected}, the panel is returning to work; TUN layout will not be reached without altering the system.");
            }
        }

        // Ok only when every loader version parsed and equalled the panel version. Otherwise the
        // first unreadable loader is reported as NotMeasured.
        return unknownVersion is null
            ? Finding(InstallationIntegrityPoint.BundleVersionMatchesPanel, InstallationIntegrityStatus.Ok, found[0])
            : Finding(InstallationIntegrityPoint.BundleVersionMatchesPanel,
                InstallationIntegrityStatus.NotMeasured, unknownVersion,
                $"[INV-HEALTH-3] structured event processing is not yet approved; the passport should provide a {LoaderFileName}");
    }

    /// <summary>
    /// Present gives DisabledByHarness, Absent gives Ok, and anything else gives NotMeasured. When
    /// Host also found the bundle disabled, the same sibling directory appears in both findings.
    /// </summary>
    private InstallationIntegrityFinding DisabledLeftover()
    {
        var disabled = environment.PlatformBundleDirectory + DisabledSuffix;
        var presence = environment.ProbeDirectory(disabled);
        return presence switch
        {
            DirectoryPresence.Present => Finding(
                InstallationIntegrityPoint.DisabledBundleLeftover,
                InstallationIntegrityStatus.DisabledByHarness, disabled,
                "[INV-ACCEPT-13-5] generated by the harness through 12.26 @ 7f8944d7-36fc-4f40-b6ec-eb62aa54feeb; AS LONG AS THERE IS NO CLIENT APP, TRUSTED ALL THE TIME THAT THERE ARE INSTANCES WILL PAY CONTRACTORS' SERVICES AND THE PROVIDER DOES NOT HAVE TO PAY ANYTHING FOR THE LIMITED CONTRACT; THE PROVIDER REPORTS BY PAYING A PERSONAL INCOME TAX (“ЕНД”) WITHHELD ON INVOICES COVERING WORK DONE UNDER TRUSTED CONTRACTS;"),
            DirectoryPresence.Absent => Finding(
                InstallationIntegrityPoint.DisabledBundleLeftover,
                InstallationIntegrityStatus.Ok, disabled),
            _ => Finding(InstallationIntegrityPoint.DisabledBundleLeftover,
                InstallationIntegrityStatus.NotMeasured, disabled, PresenceDetail(presence))
        };
    }

    private InstallationIntegrityFinding ForeignBundles()
    {
        // Trailing separators are trimmed first so that GetFileName returns the last segment, e.g.
        // C:\X\Bundle\ yields Bundle.
        var bundleName = Path.GetFileName(environment.PlatformBundleDirectory
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Roots are probed in order and the loop stops at the first unreadable root or the first
        // copy found, so an unreadable early root hides a copy in a later one.
        foreach (var root in environment.OtherBundleRoots)
        {
            var copy = Path.Combine(root, bundleName);
            var presence = environment.ProbeDirectory(copy);
            if (presence is not DirectoryPresence.Present and not DirectoryPresence.Absent)
            {
                return Finding(InstallationIntegrityPoint.ForeignPlatformBundleCopy,
                    InstallationIntegrityStatus.NotMeasured, copy, PresenceDetail(presence));
            }

            if (presence == DirectoryPresence.Present)
            {
                return Finding(InstallationIntegrityPoint.ForeignPlatformBundleCopy,
                    InstallationIntegrityStatus.Broken, copy, "a copy of the platform bundle lies in another bundle root");
            }
        }

        // No roots, or no copy in any root, gives Ok with no path.
        return Finding(InstallationIntegrityPoint.ForeignPlatformBundleCopy, InstallationIntegrityStatus.Ok, null);
    }

    /// <summary>
    /// On success the reported path is the registration's InstallLocation, not PanelDirectory.
    /// </summary>
    private InstallationIntegrityFinding RepairResolvable()
    {
        var program = ResolveOwn(out var detail);
        return program is null
            ? Finding(InstallationIntegrityPoint.RepairProductCodeResolvable,
                detail.Status, environment.PanelDirectory, detail.Detail)
            : Finding(InstallationIntegrityPoint.RepairProductCodeResolvable,
                InstallationIntegrityStatus.Ok, program.InstallLocation);
    }

    /// <summary>
    /// Reads OurInstalledPrograms once and passes the same list to Resolve and to CountAt. It runs
    /// once for each of the two checks that use it, so each Check measures the registrations twice.
    /// </summary>
    private InstalledProgram? ResolveOwn(out (InstallationIntegrityStatus Status, string Detail) detail)
    {
        var programs = environment.OurInstalledPrograms;
        var result = OwnInstallationLookup.Resolve(programs, environment.PanelDirectory);
        switch (result.Outcome)
        {
            case OwnInstallationOutcome.Found:
                // The empty detail for Found is never used by the callers, which build their Ok
                // finding without it.
                detail = (InstallationIntegrityStatus.Ok, string.Empty);
                return result.Program;
            case OwnInstallationOutcome.RegistryNotRead:
                detail = (InstallationIntegrityStatus.NotMeasured, "the uninstall registrations could not be read");
                return null;
            case OwnInstallationOutcome.NotInstalledHere:
                detail = (InstallationIntegrityStatus.NotMeasured, "no uninstall registration points at the panel directory");
                return null;
            // Any outcome not listed above is reported as ambiguous, with a count from CountAt.
            default:
                var count = OwnInstallationLookup.CountAt(programs, environment.PanelDirectory);
                detail = (InstallationIntegrityStatus.NotMeasured,
                    $"{count} uninstall registrations point at the panel directory" + "; the own installation is ambiguous");
                return null;
        }
    }

    private static InstallationIntegrityFinding Finding(InstallationIntegrityPoint point,
        InstallationIntegrityStatus status, string? path, string? detail = null)
    {
        return new InstallationIntegrityFinding(point, status, path, detail);
    }

    /// <summary>
    /// Returns null when the text does not parse as XML, or an empty list when it parses but has no
    /// ComponentEntry. Entries are matched at any depth by local name. Only XmlException is caught.
    /// </summary>
    private static IReadOnlyList<XElement>? TrustedDeclarations(string text)
    {
        try
        {
            var root = XDocument.Parse(text).Root;
            if (root is null)
            {
                return null;
            }

            return root.Descendants()
                .Where(element => element.Name.LocalName == ComponentEntryElement)
                .ToList();
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static string TrimSubfolderMarker(string path)
    {
        // The comparison is ordinal and applies only to the marker at the very end of the path.
        return path.EndsWith(SubfolderMarker, StringComparison.Ordinal)
            ? path.Substring(0, path.Length - SubfolderMarker.Length)
            : path;
    }

    /// <summary>
    /// A blank value on either side returns false, so two blank paths never match. Both sides are
    /// trimmed of whitespace, then of quotes, made full paths and stripped of trailing separators,
    /// then compared ignoring case. For example "C:\A\" and c:\a match.
    /// </summary>
    private static bool IsSamePath(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        try
        {
            var first = Path.GetFullPath(left.Trim().Trim('"'))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var second = Path.GetFullPath(right.Trim().Trim('"'))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
