using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Installation.Models;

/// <summary>One plug-in component listed in a components.json.</summary>
public class ComponentInfo
{
    [JsonPropertyName("productSlug")]
    public string ProductSlug { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>The component's DLL, absolute or relative to the components.json folder.</summary>
    [JsonPropertyName("dllPath")]
    public string? DllPath { get; set; }

    [JsonPropertyName("upgradeCode")]
    public Guid? UpgradeCode { get; set; }

    [JsonPropertyName("installedAt")]
    public DateTime? InstalledAt { get; set; }
}
