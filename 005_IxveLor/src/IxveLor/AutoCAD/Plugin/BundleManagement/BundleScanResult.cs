namespace IxveLor.AutoCAD.Plugin.BundleManagement
{
    /// <summary>
    /// Result of scanning bundle directories.
    /// </summary>
    public record BundleScanResult
    {
        /// <summary>
        /// All discovered bundles.
        /// </summary>
        public IReadOnlyList<BundleInfo> Bundles { get; init; } = Array.Empty<BundleInfo>();

        /// <summary>
        /// The directory that was scanned.
        /// </summary>
        public required string ScannedDirectory { get; init; }

        /// <summary>
        /// When the scan was performed.
        /// </summary>
        public DateTime ScannedAt { get; init; } = DateTime.UtcNow;

        /// <summary>
        /// Current AutoCAD series.
        /// </summary>
        public string? CurrentAutoCADSeries { get; init; }

        /// <summary>
        /// Current platform.
        /// </summary>
        public string? CurrentPlatform { get; init; }

        /// <summary>
        /// Total bundle count.
        /// </summary>
        public int TotalCount => Bundles.Count;

        /// <summary>
        /// Count of enabled bundles.
        /// </summary>
        public int EnabledCount => Bundles.Count(b => b.IsAutoloadEnabled);

        /// <summary>
        /// Count of currently loaded bundles.
        /// </summary>
        public int LoadedCount => Bundles.Count(b => b.IsLoaded);

        /// <summary>
        /// Count of Ixvelor bundles.
        /// </summary>
        public int IxvelorCount => Bundles.Count(b => b.IsIxvelorPlugin);
    }
}
