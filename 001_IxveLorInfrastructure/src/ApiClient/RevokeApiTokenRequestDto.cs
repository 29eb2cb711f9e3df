/*
 * Shapes token lifecycle payloads: an optional revoke reason, an optional renewal lifetime in
 * days, and an issue response carrying the token string, its info, and the id and expiry of any
 * token it replaces.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public class RevokeApiTokenRequestDto
{
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

public class RenewApiTokenRequestDto
{
    [JsonPropertyName("ttlDays")]
    public int? TtlDays { get; set; }
}

public class IssueApiTokenResponseDto
{
    [JsonPropertyName("info")]
    public StudioApiTokenDto? Info { get; set; }

    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("replacesTokenId")]
    public Guid? ReplacesTokenId { get; set; }

    [JsonPropertyName("replacedTokenExpiresAt")]
    public DateTime? ReplacedTokenExpiresAt { get; set; }
}
