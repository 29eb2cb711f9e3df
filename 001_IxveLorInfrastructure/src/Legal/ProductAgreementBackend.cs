/*
 * Implements IProductAgreementBackend by passing each call unchanged to one of three injected
 * services: agreement status goes to the product agreement client, the account overview goes to
 * the agreements client, and acceptance submission goes to the sync service. Responses, failures
 * and cancellation come straight from those services, with no caching, mapping or retry here.
 */
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Legal;

/// <summary>
/// Die echten Aufrufe hinter dem Produktstart-Gate: die Status-Abfrage, die Kontoliste und der Zustimmungsvorschlag.
/// Diese Klasse reicht den Aufruf nur weiter.
/// </summary>
public sealed class ProductAgreementBackend : IProductAgreementBackend
{
    private readonly ProductAgreementApiClient agreements;
    private readonly AgreementsApiClient account;
    private readonly AgreementSyncService sync;

    /// <summary>Verdrahtet die Aufrufe.</summary>
    public ProductAgreementBackend(ProductAgreementApiClient agreements, AgreementsApiClient account, AgreementSyncService sync)
    {
        // All three dependencies are required, so a null argument throws when the object is built
        // rather than on first use.
        this.agreements = agreements ?? throw new ArgumentNullException(nameof(agreements));
        this.account = account ?? throw new ArgumentNullException(nameof(account));
        this.sync = sync ?? throw new ArgumentNullException(nameof(sync));
    }

    /// <inheritdoc/>
    public Task<ApiResponse<ProductAgreementApiClient.ProductAgreementResponseDto>> GetAgreementAsync(Guid productId, Guid? releaseId, CancellationToken ct)
        => this.agreements.GetAgreementAsync(productId, releaseId, ct);

    /// <inheritdoc/>
    public Task<ApiResponse<AgreementsApiClient.AgreementsOverviewDto>> GetOverviewAsync(CancellationToken ct)
        => this.account.GetOverviewAsync(ct);

    /// <inheritdoc/>
    public Task<AgreementSyncService.ProductAgreementAcceptanceOutcome> SubmitAcceptanceAsync(
        Guid studioId, string agreementCode, string textSha256, string? title, string telemetryKind, bool telemetryIsDefaultNo)
        => this.sync.SubmitProductAgreementAcceptanceAsync(studioId, agreementCode, textSha256, title, telemetryKind, telemetryIsDefaultNo);
}
