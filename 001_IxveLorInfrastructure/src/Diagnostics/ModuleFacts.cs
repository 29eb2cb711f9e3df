using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Diagnostics
{
    /// <summary>
    /// What we know about one compiled module the manifest entry points at.
    /// </summary>
    public sealed class ModuleFacts
    {
        /// <summary>true when the file the manifest names was found on disk.</summary>
        [JsonPropertyName("exists")]
        public bool Exists { get; set; }

        /// <summary>The path the manifest's module name resolved to, with %USERPROFILE% collapsed.</summary>
        [JsonPropertyName("resolvedPath")]
        public string? ResolvedPath { get; set; }

        /// <summary>
        /// Length in bytes from FileInfo. It stays null when the module is missing or its size
        /// could not be read, so null does not mean zero.
        /// </summary>
        [JsonPropertyName("sizeBytes")]
        public long? SizeBytes { get; set; }

        // FileVersionInfo rather than the manifest's own version, so a mismatch between the two is visible.
        [JsonPropertyName("fileVersion")]
        public string? FileVersion { get; set; }

        /// <summary>
        /// Assemblies sitting next to this module whose names are on the known list of host-owned
        /// assemblies. Measured only for our own bundles.
        /// </summary>
        [JsonPropertyName("foreignHostAssemblies")]
        public Measured<string> ForeignHostAssemblies { get; set; } = Measured<string>.Nothing();
    }
}
