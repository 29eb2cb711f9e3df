/*
 * Shapes a product's command usage report between two calendar dates. It holds per-command totals
 * and a time series whose buckets follow Granularity. Count, Reports and Share are nullable on
 * every row, and each row also has a Suppressed flag. Consumers must handle missing values instead
 * of assuming they are zero.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public class ProductCommandUsageResponseDto
{
    [JsonPropertyName("productId")]
    public Guid ProductId { get; set; }

    [JsonPropertyName("from")]
    public DateOnly From { get; set; }

    [JsonPropertyName("to")]
    public DateOnly To { get; set; }

    /// <summary>How <see cref="Series"/> is bucketed; "day" by default.</summary>
    [JsonPropertyName("granularity")]
    public string Granularity { get; set; } = "day";

    [JsonPropertyName("versions")]
    public List<string> Versions { get; set; } = new();

    [JsonPropertyName("minReports")]
    public int MinReports { get; set; }

    [JsonPropertyName("reportDays")]
    public long ReportDays { get; set; }

    [JsonPropertyName("suppressedCommands")]
    public int SuppressedCommands { get; set; }

    [JsonPropertyName("totals")]
    public List<CommandUsageTotalsDto> Totals { get; set; } = new();

    [JsonPropertyName("series")]
    public List<CommandUsageSeriesDto> Series { get; set; } = new();
}

public class CommandUsageTotalsDto
{
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Nullable: a row may carry no count, so treat null as unknown rather than as zero.
    /// </summary>
    [JsonPropertyName("count")]
    public long? Count { get; set; }

    [JsonPropertyName("reports")]
    public int? Reports { get; set; }

    /// <summary>
    /// Kept exactly as the server sends it; nothing here rescales it.
    /// </summary>
    [JsonPropertyName("share")]
    public double? Share { get; set; }

    [JsonPropertyName("suppressed")]
    public bool Suppressed { get; set; }
}

public class CommandUsageSeriesDto
{
    /// <summary>
    /// Each row holds one command for one bucket start, so a single command spans several rows
    /// across the range.
    /// </summary>
    [JsonPropertyName("periodStart")]
    public DateOnly PeriodStart { get; set; }

    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    [JsonPropertyName("count")]
    public long? Count { get; set; }

    [JsonPropertyName("reports")]
    public int? Reports { get; set; }

    [JsonPropertyName("suppressed")]
    public bool Suppressed { get; set; }
}
