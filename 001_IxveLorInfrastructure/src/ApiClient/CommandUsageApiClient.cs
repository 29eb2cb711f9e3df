/*
 * Submits command-usage telemetry. Callers fill a CommandUsageBatchRequestDto with reports, each
 * counting commands for one product version and day. SubmitAsync posts the batch through the
 * shared IxveLorApiClient and returns the per-report results. Reports and results both carry a
 * ReportId, which lets a caller pair each result with its report.
 */
using IxveLor.Infrastructure.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.Infrastructure.ApiClient;

// Клиент отправки статистики использования команд: POST /api/telemetry/usage.
public class CommandUsageApiClient
{
    /// <summary>Result code of a report for a day the server has already closed; the report is sent again later.</summary>
    public const string CodeDayClosed = "DAY_CLOSED";

    private readonly IxveLorApiClient _apiClient;
    private readonly ILogger _logger;

    public CommandUsageApiClient(IxveLorApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = LoggerFactory.Default.CreateLogger<CommandUsageApiClient>();
    }

    public sealed class CommandUsageBatchRequestDto
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// Has no initializer, so it stays default(DateTime) unless the caller stamps it before
        /// sending.
        /// </summary>
        [JsonPropertyName("clientSentAtUtc")]
        public DateTime ClientSentAtUtc { get; set; }

        [JsonPropertyName("reports")]
        public List<CommandUsageReportDto> Reports { get; set; } = new();
    }

    public sealed class CommandUsageReportDto
    {
        [JsonPropertyName("reportId")]
        public Guid ReportId { get; set; }

        /// <summary>
        /// Starts at 1 for a new report.
        /// </summary>
        [JsonPropertyName("revision")]
        public int Revision { get; set; } = 1;

        [JsonPropertyName("productKey")]
        public string ProductKey { get; set; } = string.Empty;

        [JsonPropertyName("productVersion")]
        public string ProductVersion { get; set; } = string.Empty;

        [JsonPropertyName("day")]
        public string Day { get; set; } = string.Empty;

        [JsonPropertyName("sdkVersion")]
        public string SdkVersion { get; set; } = string.Empty;

        /// <summary>
        /// Maps each command name to its count as a long; an empty dictionary is sent as an empty
        /// JSON object.
        /// </summary>
        [JsonPropertyName("commands")]
        public Dictionary<string, long> Commands { get; set; } = new();
    }

    public sealed class CommandUsageResultDto
    {
        [JsonPropertyName("reportId")]
        public Guid ReportId { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so a result with no code leaves it null; CodeDayClosed is one value it can
        /// hold.
        /// </summary>
        [JsonPropertyName("code")]
        public string? Code { get; set; }
    }

    public sealed class CommandUsageBatchResponseDto
    {
        [JsonPropertyName("results")]
        public List<CommandUsageResultDto> Results { get; set; } = new();
    }

    public virtual async Task<ApiResponse<CommandUsageBatchResponseDto>> SubmitAsync(
        CommandUsageBatchRequestDto batch, CancellationToken ct = default)
    {
        // ConfigureAwait(false) resumes without the caller's synchronization context; the settings
        // client's methods do not do this.
        return await _apiClient
            .PostAsync<CommandUsageBatchResponseDto>("/api/telemetry/usage", batch, ct)
            .ConfigureAwait(false);
    }
}
