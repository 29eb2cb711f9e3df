/*
 * Sends a payee type, tax ID and consent version for a KYC submission, and reads back the status,
 * payee type, masked tax ID and submission time.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public class SubmitKycRequest
{
    /// <summary>
    /// Defaults to the text Unknown when the caller sets no payee type.
    /// </summary>
    [JsonPropertyName("payeeType")] public string PayeeType { get; set; } = "Unknown";
    [JsonPropertyName("taxId")] public string? TaxId { get; set; }
    [JsonPropertyName("consentVersion")] public string? ConsentVersion { get; set; }
}

public class KycSubmissionInfo
{
    [JsonPropertyName("kycStatus")] public string KycStatus { get; set; } = string.Empty;
    [JsonPropertyName("payeeType")] public string PayeeType { get; set; } = string.Empty;
    [JsonPropertyName("taxIdMask")] public string? TaxIdMask { get; set; }
    [JsonPropertyName("kycSubmittedAt")] public DateTime? KycSubmittedAt { get; set; }
}
