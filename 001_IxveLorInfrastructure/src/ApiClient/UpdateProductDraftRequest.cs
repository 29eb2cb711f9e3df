/*
 * Describes a product draft update in which every field is nullable and mapped to a camelCase JSON
 * name, covering text, category and tags, licensing mode with external links, slug change and
 * external price.
 */
using System.Text.Json.Serialization;
using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.ApiClient;

public class UpdateProductDraftRequest
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("shortDescription")] public string? ShortDescription { get; set; }
    [JsonPropertyName("fullDescription")] public string? FullDescription { get; set; }
    [JsonPropertyName("categoryId")] public Guid? CategoryId { get; set; }
    [JsonPropertyName("tagIds")] public List<Guid>? TagIds { get; set; }

    /// <summary>
    /// Enum from the licensing contracts namespace; how it appears in JSON depends on the
    /// serializer's enum handling.
    /// </summary>
    [JsonPropertyName("licensingMode")] public ProductLicensingMode? LicensingMode { get; set; }

    [JsonPropertyName("externalPurchaseUrl")] public string? ExternalPurchaseUrl { get; set; }

    [JsonPropertyName("externalDownloadUrl")] public string? ExternalDownloadUrl { get; set; }

    [JsonPropertyName("externalLicenseInstructions")] public string? ExternalLicenseInstructions { get; set; }
    [JsonPropertyName("documentationUrl")] public string? DocumentationUrl { get; set; }
    [JsonPropertyName("supportUrl")] public string? SupportUrl { get; set; }
    [JsonPropertyName("slug")] public string? Slug { get; set; }
    [JsonPropertyName("updateSlug")] public bool? UpdateSlug { get; set; }

    [JsonPropertyName("externalPrice")] public ExternalPriceRequestDto? ExternalPrice { get; set; }

    /// <summary>
    /// Kept apart from ExternalPrice, so a request asking to clear the price can be told apart from
    /// one that simply sets no price.
    /// </summary>
    [JsonPropertyName("clearExternalPrice")] public bool? ClearExternalPrice { get; set; }

    [JsonPropertyName("licensingModeConfirmed")] public bool? LicensingModeConfirmed { get; set; }
}
