/*
 * Reads the user's agreements overview and posts agreement decisions through the shared
 * IxveLorApiClient. The overview path fetches the raw bytes first, then turns them into a DTO in
 * ParseOverview using the shared API JSON options. GetOverviewAsync reports transport failures and
 * JSON errors as an unsuccessful ApiResponse instead of throwing them. Decisions go out as one
 * request holding a list of entries, and the reply holds a result for each operation plus a list
 * of studios. The nested classes are the wire shapes for both calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Typed wrapper over IxveLorApiClient for the agreements endpoints; all nested DTOs map onto the
/// wire via explicit JsonPropertyName attributes.
/// </summary>
public class AgreementsApiClient
{
    private readonly IxveLorApiClient _apiClient;
    private readonly ILogger _logger;

    public AgreementsApiClient(IxveLorApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = LoggerFactory.Default.CreateLogger<AgreementsApiClient>();
    }

    /// <summary>
    /// Returns the body unparsed. GetOverviewAsync builds on this virtual call, so an override here
    /// also changes what it parses.
    /// </summary>
    public virtual Task<ApiResponse<byte[]>> GetOverviewRawAsync(CancellationToken ct = default)
        => _apiClient.GetBytesAsync("/api/user/agreements", ct);

    public virtual async Task<ApiResponse<AgreementsOverviewDto>> GetOverviewAsync(
        CancellationToken ct = default)
    {
        var raw = await GetOverviewRawAsync(ct).ConfigureAwait(false);
        // A reply marked successful but with no body still counts as a failure, because there is
        // nothing to parse. Status, error code, message and RetryAfter are copied so the caller
        // still sees them.
        if (!raw.IsSuccess || raw.Data is null)
        {
            return new ApiResponse<AgreementsOverviewDto>
            {
                IsSuccess = false,
                ErrorCode = raw.ErrorCode,
                ErrorMessage = raw.ErrorMessage,
                StatusCode = raw.StatusCode,
                RetryAfter = raw.RetryAfter
            };
        }

        AgreementsOverviewDto? dto;
        try
        {
            // Only JsonException is caught; any other exception thrown while parsing reaches the
            // caller.
            dto = ParseOverview(raw.Data);
        }
        catch (JsonException ex)
        {
            // A parse failure keeps the HTTP status but reports the fixed AGREEMENTS_PARSE code
            // and no RetryAfter, which tells it apart from a failed request.
            return new ApiResponse<AgreementsOverviewDto>
            {
                IsSuccess = false,
                ErrorCode = "AGREEMENTS_PARSE",
                ErrorMessage = ex.Message,
                StatusCode = raw.StatusCode
            };
        }

        return new ApiResponse<AgreementsOverviewDto>
        {
            IsSuccess = true,
            Data = dto,
            StatusCode = raw.StatusCode
        };
    }

    /// <summary>
    /// Unlike GetOverviewAsync, this method adds no failure mapping of its own. The response,
    /// success or error, is whatever PostAsync returns.
    /// </summary>
    public virtual async Task<ApiResponse<AgreementDecisionsResponseDto>> PostDecisionsAsync(
        AgreementDecisionsRequestDto request,
        CancellationToken ct = default)
    {
        return await _apiClient.PostAsync<AgreementDecisionsResponseDto>(
            "/api/user/agreements/decisions",
            request,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deserialize yields null for a bare JSON null. That case becomes an empty overview with no
    /// studios, so this method never returns null. Malformed JSON throws JsonException. The options
    /// match property names without regard to case.
    /// </summary>
    public static AgreementsOverviewDto ParseOverview(byte[] raw)
        => JsonSerializer.Deserialize<AgreementsOverviewDto>(raw, ApiClientJsonOptions.Default)
           ?? new AgreementsOverviewDto();

    public sealed class AgreementDecisionsRequestDto
    {
        [JsonPropertyName("decisions")]
        public List<AgreementDecisionDto> Decisions { get; set; } = new();
    }

    public sealed class AgreementDecisionDto
    {
        /// <summary>
        /// Each result in AgreementDecisionResultDto carries a clientOpId under the same JSON name,
        /// which lets a result be paired with the decision it answers.
        /// </summary>
        [JsonPropertyName("clientOpId")]
        public Guid ClientOpId { get; set; }

        [JsonPropertyName("agreementCode")]
        public string AgreementCode { get; set; } = string.Empty;

        [JsonPropertyName("kind")]
        public string Kind { get; set; } = string.Empty;

        [JsonPropertyName("productKey")]
        public string? ProductKey { get; set; }

        [JsonPropertyName("studioId")]
        public Guid? StudioId { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; } = string.Empty;

        [JsonPropertyName("textSha256")]
        public string? TextSha256 { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        /// <summary>
        /// Non-nullable, so this always holds a value: DateTime.MinValue if it is never set.
        /// </summary>
        [JsonPropertyName("decidedAtUtc")]
        public DateTime DecidedAtUtc { get; set; }

        [JsonPropertyName("sdkVersion")]
        public string? SdkVersion { get; set; }
    }

    public sealed class AgreementDecisionsResponseDto
    {
        [JsonPropertyName("results")]
        public List<AgreementDecisionResultDto> Results { get; set; } = new();

        [JsonPropertyName("studios")]
        public List<AgreementStudioDto> Studios { get; set; } = new();
    }

    public sealed class AgreementDecisionResultDto
    {
        [JsonPropertyName("clientOpId")]
        public Guid ClientOpId { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("code")]
        public string? Code { get; set; }
    }

    public sealed class AgreementsOverviewDto
    {
        [JsonPropertyName("studios")]
        public List<AgreementStudioDto> Studios { get; set; } = new();
    }

    public sealed class AgreementStudioDto
    {
        [JsonPropertyName("studioId")]
        public Guid StudioId { get; set; }

        [JsonPropertyName("studioName")]
        public string StudioName { get; set; } = string.Empty;

        [JsonPropertyName("agreements")]
        public List<AgreementEntryDto> Agreements { get; set; } = new();

        [JsonPropertyName("telemetry")]
        public AgreementTelemetryDto? Telemetry { get; set; }
    }

    public sealed class AgreementEntryDto
    {
        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("agreementCode")]
        public string AgreementCode { get; set; } = string.Empty;

        [JsonPropertyName("acceptedVersions")]
        public List<AgreementAcceptedVersionDto> AcceptedVersions { get; set; } = new();
    }

    public sealed class AgreementAcceptedVersionDto
    {
        [JsonPropertyName("textSha256")]
        public string TextSha256 { get; set; } = string.Empty;

        [JsonPropertyName("acceptedAtUtc")]
        public DateTime AcceptedAtUtc { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; } = string.Empty;
    }

    public sealed class AgreementTelemetryDto
    {
        /// <summary>
        /// Keeps NotAsked when the payload leaves out state, because the deserializer only
        /// overwrites properties it finds.
        /// </summary>
        [JsonPropertyName("state")]
        public string State { get; set; } = "NotAsked";

        [JsonPropertyName("decidedAtUtc")]
        public DateTime? DecidedAtUtc { get; set; }

        [JsonPropertyName("source")]
        public string? Source { get; set; }
    }
}
