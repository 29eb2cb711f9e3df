using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Diagnostics
{
    /// <summary>
    /// One pass of <see cref="EnvironmentSnapshotCollector"/>: the AutoCAD hosts, our bundle payload
    /// and the hosts no bundle of ours covers. Written as JSON beside the logs.
    /// </summary>
    public sealed class EnvironmentSnapshot
    {
        [JsonPropertyName("collectedAtUtc")]
        public DateTime CollectedAtUtc { get; set; }

        [JsonPropertyName("panelVersion")]
        public string? PanelVersion { get; set; }

        [JsonPropertyName("osVersion")]
        public string? OsVersion { get; set; }

        [JsonPropertyName("processArchitecture")]
        public string? ProcessArchitecture { get; set; }

        [JsonPropertyName("hosts")]
        public Measured<AutoCadHostInfo> Hosts { get; set; } = Measured<AutoCadHostInfo>.Nothing();

        [JsonPropertyName("bundles")]
        public Measured<BundleInfo> Bundles { get; set; } = Measured<BundleInfo>.Nothing();

        /// <summary>Release codes of installed hosts that no entry of our bundles covers.</summary>
        [JsonPropertyName("hostsNotCoveredByOurBundle")]
        public Measured<string> HostsNotCoveredByOurBundle { get; set; } = Measured<string>.Nothing();
    }

    /// <summary>
    /// A list that was read, could not be read (with the reason), or was not looked at: three
    /// states, so "none found" is never confused with "could not look".
    /// </summary>
    public sealed class Measured<T>
    {
        private Measured(bool isMeasured, IReadOnlyList<T> items, string? failure)
        {
            IsMeasured = isMeasured;
            Items = items;
            Failure = failure;
        }

        /// <summary>True when <see cref="Items"/> is a real reading.</summary>
        [JsonPropertyName("measured")]
        public bool IsMeasured { get; }

        [JsonPropertyName("items")]
        public IReadOnlyList<T> Items { get; }

        /// <summary>Why the reading failed; null when it did not.</summary>
        [JsonPropertyName("failure")]
        public string? Failure { get; }

        public static Measured<T> Of(IEnumerable<T> items) => new(true, items.ToList(), null);

        public static Measured<T> Failed(string reason) => new(false, Array.Empty<T>(), reason);

        public static Measured<T> Nothing() => new(false, Array.Empty<T>(), null);
    }

    /// <summary>One AutoCAD product registered under HKLM.</summary>
    public sealed class AutoCadHostInfo
    {
        /// <summary>The release key, e.g. <c>R24.3</c>.</summary>
        [JsonPropertyName("releaseCode")]
        public string ReleaseCode { get; set; } = string.Empty;

        [JsonPropertyName("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonPropertyName("marketingYear")]
        public string? MarketingYear { get; set; }

        [JsonPropertyName("buildVersion")]
        public string? BuildVersion { get; set; }

        [JsonPropertyName("installPath")]
        public string? InstallPath { get; set; }

        /// <summary>The manifest platform this host answers to (PCWIN, VERTICAL), or null.</summary>
        [JsonPropertyName("platformToken")]
        public string? PlatformToken { get; set; }

        [JsonPropertyName("registryKey")]
        public string? RegistryKey { get; set; }
    }

    /// <summary>One <c>*.bundle</c> folder under a bundle root.</summary>
    public sealed class BundleInfo
    {
        /// <summary>The label of the root it was found under.</summary>
        [JsonPropertyName("location")]
        public string Location { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>The folder, with %USERPROFILE% collapsed.</summary>
        [JsonPropertyName("path")]
        public string? Path { get; set; }

        /// <summary>The SDK stub modules found anywhere in the tree.</summary>
        [JsonPropertyName("stubs")]
        public Measured<FileFacts> Stubs { get; set; } = Measured<FileFacts>.Nothing();

        [JsonPropertyName("isOurs")]
        public bool IsOurs { get; set; }

        [JsonPropertyName("manifestPresent")]
        public bool ManifestPresent { get; set; }

        [JsonPropertyName("appVersion")]
        public string? AppVersion { get; set; }

        [JsonPropertyName("productCode")]
        public string? ProductCode { get; set; }

        [JsonPropertyName("upgradeCode")]
        public string? UpgradeCode { get; set; }

        [JsonPropertyName("entries")]
        public Measured<ManifestEntryInfo> Entries { get; set; } = Measured<ManifestEntryInfo>.Nothing();
    }

    /// <summary>One RuntimeRequirements entry of a PackageContents.xml.</summary>
    public sealed class ManifestEntryInfo
    {
        [JsonPropertyName("appName")]
        public string? AppName { get; set; }

        [JsonPropertyName("moduleName")]
        public string? ModuleName { get; set; }

        [JsonPropertyName("appType")]
        public string? AppType { get; set; }

        [JsonPropertyName("loadOnAutoCadStartup")]
        public string? LoadOnAutoCadStartup { get; set; }

        [JsonPropertyName("os")]
        public string? Os { get; set; }

        [JsonPropertyName("seriesMin")]
        public string? SeriesMin { get; set; }

        [JsonPropertyName("seriesMax")]
        public string? SeriesMax { get; set; }

        [JsonPropertyName("platforms")]
        public List<string> Platforms { get; set; } = new();

        /// <summary>The module the entry names, as found on disk; null when it names none.</summary>
        [JsonPropertyName("module")]
        public ModuleFacts? Module { get; set; }

        /// <summary>The installed hosts this entry covers; measured for our own bundles only.</summary>
        [JsonPropertyName("matchesInstalledHosts")]
        public Measured<string> MatchesInstalledHosts { get; set; } = Measured<string>.Nothing();
    }
}
