using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Warning and critical thresholds for p95 latency and availability.
/// </summary>
public class ApiStatsThresholds
{
    /// <summary>
    /// Every threshold is nullable, so a limit absent from the JSON stays null instead of reading
    /// as zero.
    /// </summary>
    [JsonPropertyName("p95WarningMs")]
    public double? P95WarningMs { get; set; }

    [JsonPropertyName("p95CriticalMs")]
    public double? P95CriticalMs { get; set; }

    [JsonPropertyName("availabilityWarning")]
    public double? AvailabilityWarning { get; set; }

    [JsonPropertyName("availabilityCritical")]
    public double? AvailabilityCritical { get; set; }
}
