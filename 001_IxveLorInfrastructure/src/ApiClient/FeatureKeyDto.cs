using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// DTO for the signed feature key service response.
/// </summary>
public class FeatureKeyDto
{
    [JsonPropertyName("feature")]
    public string Feature { get; set; } = string.Empty;

    /// <summary>
    /// Kid is a plain string; empty when the response omits it.
    /// </summary>
    [JsonPropertyName("kid")]
    public string Kid { get; set; } = string.Empty;

    // The server ships the actual decryption material here.
    [JsonPropertyName("material")]
    public string Material { get; set; } = string.Empty;

    public override string ToString() => $"FeatureKeyDto({Feature}, {Kid})";
}
