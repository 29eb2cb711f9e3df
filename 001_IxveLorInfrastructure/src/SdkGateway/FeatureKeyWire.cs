/*
 * Carries a feature key as JSON, each property bound to a lowercase wire name.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.SdkGateway;

public class FeatureKeyWire
{
    [JsonPropertyName("feature")]
    public string Feature { get; set; }
    [JsonPropertyName("kid")]
    public string Kid { get; set; }
    [JsonPropertyName("material")]
    public string Material { get; set; }
    /// <summary>
    /// Leaves out Material, so printed instances show only feature and key id.
    /// </summary>
    public override string ToString() => $"Feature={Feature}, KeyId={Kid}";
}
