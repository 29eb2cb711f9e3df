using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// On-disk state of installed plugin bundles, persisted to <c>installed.json</c>.
/// </summary>
public sealed class InstalledProductsState
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("items")]
    public List<InstalledProductRecord> Items { get; init; } = new();

    /// <summary>Transient only — true when the state was read from the backing file or built by migration.</summary>
    [JsonIgnore]
    public bool IsKnown { get; set; }
}

/// <summary>
/// One installed product snapshot.
/// </summary>
public sealed class InstalledProductRecord
{
    [JsonPropertyName("productId")]
    public Guid ProductId { get; init; }

    [JsonPropertyName("slug")]
    public string Slug { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("installedAt")]
    public DateTime InstalledAt { get; init; }

    [JsonPropertyName("installPath")]
    public string InstallPath { get; init; } = string.Empty;
}
