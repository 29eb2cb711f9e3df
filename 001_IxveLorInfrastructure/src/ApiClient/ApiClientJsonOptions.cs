/*
 * Shared System.Text.Json settings: camelCase names, case-insensitive reads, nulls left out on
 * write, and enums handled by the EnumWireFormat converter. ParseOverview deserializes with these
 * settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Contracts.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public static class ApiClientJsonOptions
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { EnumWireFormat.Converter() }
    };
}
