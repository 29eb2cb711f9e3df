/*
 * Carries an operator activation response: an outcome string that defaults to empty, plus a
 * licence id and a refusal reason, both null when the JSON omits them.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>POST <c>admin/licenses/{id}/operator-activation</c>.</summary>
public class AdminOperatorActivation
{
    [JsonPropertyName("outcome")]
    public string Outcome { get; set; } = string.Empty;

    [JsonPropertyName("licenseId")]
    public Guid? LicenseId { get; set; }

    [JsonPropertyName("refusalReason")]
    public string? RefusalReason { get; set; }
}
