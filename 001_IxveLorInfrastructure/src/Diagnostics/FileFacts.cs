using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Diagnostics
{
    /// <summary>Per-file facts for one member of the complete bundle payload.</summary>
    public sealed class FileFacts
    {
        /// <summary>Absolute path, except under %USERPROFILE% where it is collapsed for the support channel.</summary>
        [JsonPropertyName("path")]
        public string? Path { get; set; }

        /// <summary>The file version from FileVersionInfo.</summary>
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        /// <summary>
        /// Null when FileInfo could not read the length because of an I/O or access error. A zero
        /// here is a real empty file.
        /// </summary>
        [JsonPropertyName("sizeBytes")]
        public long? SizeBytes { get; set; }
    }
}
