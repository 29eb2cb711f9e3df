/*
 * Request and result bodies for plan feature cards, manifest import and screenshot endpoints, each
 * property bound to a camelCase JSON name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public class SetPlanFeatureCardRequest
{
    [JsonPropertyName("showOnCard")]
    public bool ShowOnCard { get; set; }
}

/// <summary>
/// Import tallies plus several string lists. The lists start empty, so a response that omits one
/// reads as having no entries rather than null.
/// </summary>
public class ImportManifestResult
{
    [JsonPropertyName("plansCreated")]
    public int PlansCreated { get; set; }

    [JsonPropertyName("plansUpdated")]
    public int PlansUpdated { get; set; }

    [JsonPropertyName("featuresCreated")]
    public int FeaturesCreated { get; set; }

    [JsonPropertyName("featuresUpdated")]
    public int FeaturesUpdated { get; set; }

    [JsonPropertyName("limitsSet")]
    public int LimitsSet { get; set; }

    [JsonPropertyName("errors")]
    public List<string> Errors { get; set; } = new();

    [JsonPropertyName("skipped")]
    public List<string> Skipped { get; set; } = new();

    [JsonPropertyName("soldPlans")]
    public List<string> SoldPlans { get; set; } = new();

    [JsonPropertyName("warnings")]
    public List<PlanFeatureWarningDto> Warnings { get; set; } = new();

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; set; }
}

public class UploadScreenshotResult
{
    [JsonPropertyName("screenshotId")]
    public Guid ScreenshotId { get; set; }
}

public class ReorderScreenshotsRequest
{
    /// <summary>
    /// The list is serialized in its current order, so the sequence of ids itself carries the
    /// requested ordering.
    /// </summary>
    [JsonPropertyName("orderedIds")]
    public List<Guid> OrderedIds { get; set; } = new();
}
