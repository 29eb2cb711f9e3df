/*
 * Wraps the shared API client for product agreement revisions: one catalog route reads the
 * revision in effect, and two developer routes list and create revisions. Each method builds a
 * relative path from the product id and forwards it to the shared client's GET or POST, returning
 * the ApiResponse unchanged without any error handling of its own. The nested DTOs map the JSON
 * property names used by these routes. All three methods are virtual, so a subclass can replace
 * the network calls.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Действующая редакция соглашения продукта и редакции разработчика.
/// </summary>
public class ProductAgreementApiClient
{
    /// <summary>
    /// Set once by the constructor and never null afterwards.
    /// </summary>
    private readonly IxveLorApiClient _apiClient;

    public ProductAgreementApiClient(IxveLorApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
    }

    /// <summary>
    /// Действующая редакция соглашения продукта.
    /// <paramref name="releaseId"/> задаёт версионную привязку к выпуску.
    /// </summary>
    public virtual Task<ApiResponse<ProductAgreementResponseDto>> GetAgreementAsync(
        Guid productId, Guid? releaseId, CancellationToken ct = default)
    {
        // productId is not checked; Guid.Empty is still sent to the server as part of the path.
        string path = $"/api/catalog/products/{productId}/agreement";
        // A null releaseId and Guid.Empty both mean no query string; a real id yields
        // ".../agreement?releaseId=" followed by the id.
        if (releaseId is { } r && r != Guid.Empty)
        {
            path += $"?releaseId={r}";
        }

        return _apiClient.GetAsync<ProductAgreementResponseDto>(path, ct);
    }

    /// <summary>Все редакции соглашения продукта.</summary>
    public virtual Task<ApiResponse<List<AgreementRevisionDto>>> GetRevisionsAsync(
        Guid productId, CancellationToken ct = default)
    {
        // The list comes from the developer route, unlike the catalog route used to read the
        // revision in effect.
        return _apiClient.GetAsync<List<AgreementRevisionDto>>(
            $"/api/developer/products/{productId}/agreement-revisions", ct);
    }

    /// <summary>
    /// Создаёт редакцию соглашения разработчика.
    /// </summary>
    public virtual Task<ApiResponse<AgreementRevisionDto>> CreateRevisionAsync(
        Guid productId, CreateAgreementRevisionRequestDto request, CancellationToken ct = default)
    {
        // A null request throws before any request is sent; productId is not checked here either.
        ArgumentNullException.ThrowIfNull(request);
        return _apiClient.PostAsync<AgreementRevisionDto>(
            $"/api/developer/products/{productId}/agreement-revisions", request, ct);
    }

    /// <summary>
    /// Agreement is declared non-null, but a response body without "agreement" leaves it null after
    /// deserialization.
    /// </summary>
    public sealed class ProductAgreementResponseDto
    {
        [JsonPropertyName("agreement")]
        public ProductAgreementDto Agreement { get; set; } = null!;
    }

    /// <summary>
    /// The revision in effect, carrying the product and studio names alongside their ids.
    /// </summary>
    public sealed class ProductAgreementDto
    {
        [JsonPropertyName("revisionId")]
        public Guid RevisionId { get; set; }

        [JsonPropertyName("releaseId")]
        public Guid ReleaseId { get; set; }

        [JsonPropertyName("productId")]
        public Guid ProductId { get; set; }

        [JsonPropertyName("studioId")]
        public Guid StudioId { get; set; }

        [JsonPropertyName("productName")]
        public string ProductName { get; set; } = string.Empty;

        [JsonPropertyName("studioName")]
        public string StudioName { get; set; } = string.Empty;

        [JsonPropertyName("agreementCode")]
        public string AgreementCode { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("usesTelemetry")]
        public bool UsesTelemetry { get; set; }

        [JsonPropertyName("textSha256")]
        public string TextSha256 { get; set; } = string.Empty;

        [JsonPropertyName("textMarkdown")]
        public string TextMarkdown { get; set; } = string.Empty;
    }

    /// <summary>Элемент истории редакций соглашения.</summary>
    public sealed class AgreementRevisionDto
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("productId")]
        public Guid ProductId { get; set; }

        [JsonPropertyName("agreementCode")]
        public string AgreementCode { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("usesTelemetry")]
        public bool UsesTelemetry { get; set; }

        [JsonPropertyName("textMarkdown")]
        public string TextMarkdown { get; set; } = string.Empty;

        [JsonPropertyName("textSha256")]
        public string TextSha256 { get; set; } = string.Empty;

        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Defaults to an empty list, so a response without this property yields an empty list
        /// rather than null.
        /// </summary>
        [JsonPropertyName("releaseVersions")]
        public List<string> ReleaseVersions { get; set; } = new();
    }

    /// <summary>
    /// Carries no product id, because the product is taken from the request path.
    /// </summary>
    public sealed class CreateAgreementRevisionRequestDto
    {
        [JsonPropertyName("agreementCode")]
        public string AgreementCode { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("usesTelemetry")]
        public bool UsesTelemetry { get; set; }

        [JsonPropertyName("textMarkdown")]
        public string TextMarkdown { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the response DTOs, the hash is nullable here, so a request may be built without
        /// it.
        /// </summary>
        [JsonPropertyName("textSha256")]
        public string? TextSha256 { get; set; }
    }
}
