/*
 * Deserializes a cashier reread response into a single outcome string, which stays empty when the
 * JSON omits it.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>POST <c>admin/payments/{id}/cashier-reread</c>.</summary>
public class AdminCashierReread
{
    [JsonPropertyName("outcome")]
    public string Outcome { get; set; } = string.Empty;
}
