using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.Serialization;

/// <summary>
/// Shared JSON serializer configuration for Infrastructure layer.
/// Provides consistent serialization/deserialization across all services.
/// </summary>
public static class InfrastructureJsonOptions
{
    /// <summary>
    /// Compact JSON format with camelCase naming (default for most operations).
    /// </summary>
    public static readonly JsonSerializerOptions Compact = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Indented JSON format with camelCase naming (for user-editable config files).
    /// </summary>
    public static readonly JsonSerializerOptions Indented = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Indented JSON format with null values included (for debugging/inspection).
    /// </summary>
    public static readonly JsonSerializerOptions IndentedWithNulls = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = true
    };

    /// <summary>
    /// Reading options with case-insensitive property matching (compatibility with older camelCase or PascalCase).
    /// </summary>
    public static readonly JsonSerializerOptions ManifestReading = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// IPC request deserialization options.
    /// Uses camelCase naming with case-insensitive property matching and limits nesting depth
    /// to prevent deeply nested payloads from causing stack overflow.
    /// </summary>
    public static readonly JsonSerializerOptions IpcRequest = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        MaxDepth = 32
    };
}
