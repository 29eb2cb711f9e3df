using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Installation.Models;

/// <summary>
/// One runtime payload of a release: the DLL a host of that runtime family loads, and the band of
/// host series it serves (e.g. R24.0 to R25.1).
/// </summary>
public class RuntimeTarget
{
    [JsonPropertyName("framework")]
    public string? Framework { get; set; }

    /// <summary>Path of the payload inside the bundle, relative to its root.</summary>
    [JsonPropertyName("dllPath")]
    public string? DllPath { get; set; }

    [JsonPropertyName("seriesMin")]
    public string? SeriesMin { get; set; }

    [JsonPropertyName("seriesMax")]
    public string? SeriesMax { get; set; }
}
