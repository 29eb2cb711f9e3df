/*
 * Holds the JSON reply to a trial reset, mapping camelCase property names onto counts of products
 * reset and licenses revoked, plus failure strings.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Reponse a une reinitialisation d'essai.</summary>
public class TrialResetResponseDto
{
    [JsonPropertyName("productsReset")] public int ProductsReset { get; set; }
    [JsonPropertyName("licensesRevoked")] public int LicensesRevoked { get; set; }
    /// <summary>
    /// Starts as an empty array, so a reply that omits "failures" still leaves this non-null.
    /// </summary>
    [JsonPropertyName("failures")] public string[] Failures { get; set; } = Array.Empty<string>();
}
