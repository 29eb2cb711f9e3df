/*
 * Contract types for gating an action on a product agreement: a backend that fetches one agreement
 * or an overview and submits acceptance, a prompt that shows the agreement and returns the answer,
 * and enums for telemetry consent and the gate's result.
 */
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Legal;

/// <summary>Состояние согласия на телеметрию.</summary>
public enum AgreementTelemetryState
{
    Unknown,
    NotAsked,
    Granted,
    Revoked,
}

/// <summary>Серверная сторона соглашений о продукте.</summary>
public interface IProductAgreementBackend
{
    Task<ApiResponse<ProductAgreementApiClient.ProductAgreementResponseDto>> GetAgreementAsync(
        Guid productId, Guid? releaseId, CancellationToken ct);

    /// <summary>
    /// Takes only a token, so it returns the overview for the current account context.
    /// </summary>
    Task<ApiResponse<AgreementsApiClient.AgreementsOverviewDto>> GetOverviewAsync(CancellationToken ct);

    /// <summary>
    /// Unlike both fetch methods it takes no cancellation token; acceptance carries the text hash
    /// and the telemetry choice with its default.
    /// </summary>
    Task<AgreementSyncService.ProductAgreementAcceptanceOutcome> SubmitAcceptanceAsync(
        Guid studioId, string agreementCode, string textSha256, string title,
        string telemetryKind, bool telemetryIsDefaultNo);
}

/// <summary>Окно с соглашением о продукте.</summary>
public interface IProductAgreementPrompt
{
    ProductAgreementPromptAnswer Show(object owner, ProductAgreementPromptRequest request);
}

/// <summary>Итог проверки соглашения перед действием.</summary>
public enum ProductAgreementGateResult
{
    Unknown,
    Proceed,
    Declined,
    Failed,
}
