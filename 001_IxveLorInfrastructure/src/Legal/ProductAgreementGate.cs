using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxveLor.Contracts.Legal;
using static IxveLor.Infrastructure.ApiClient.AgreementsApiClient;
using static IxveLor.Infrastructure.ApiClient.ProductAgreementApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.Legal
{
    /// <summary>
    /// Consumer-facing acceptance gate, run before a product releases its held
    /// Pro downloads: make sure the end user has accepted the current EULA of
    /// the studio they are consuming from, prompting for it if they have not.
    ///
    /// The agreement text is verified against its fingerprint before it is
    /// shown; a mismatch, an agreement that cannot be fetched, a missing
    /// overview or an acceptance the backend did not record all fail the gate.
    /// A missing agreement (404 or no agreement in the response) proceeds.
    /// </summary>
    public sealed class ProductAgreementGate
    {
        /// <summary>
        /// The ambient gate, wired by the composition root. When none is
        /// wired, callers fall through to Proceed.
        /// </summary>
        public static ProductAgreementGate Current { get; set; }

        /// <summary>
        /// Ensure acceptance through the ambient gate, or report Proceed when
        /// none is wired. The single entry point backends call: they supply
        /// the owner and the product coordinates, and stay ignorant of the
        /// prompt and the backend.
        /// </summary>
        public static Task<ProductAgreementGateOutcome> EnsureAsync(
            object owner, System.Guid productId, System.Guid? releaseId,
            CancellationToken ct = default)
        {
            // With no gate wired, every product proceeds unprompted; nothing is fetched, shown or
            // recorded.
            return Current != null
                ? Current.EnsureAcceptedAsync(owner, productId, releaseId, ct)
                : Task.FromResult(new ProductAgreementGateOutcome(
                    ProductAgreementGateResult.Proceed, null));
        }

        private readonly IProductAgreementBackend _backend;
        private readonly IProductAgreementPrompt _prompt;
        private readonly ILogger _logger;

        public ProductAgreementGate(
            IProductAgreementBackend backend,
            IProductAgreementPrompt prompt,
            ILogger logger = null)
        {
            _backend = backend ??
                throw new System.ArgumentNullException(nameof(backend));
            _prompt = prompt ??
                throw new System.ArgumentNullException(nameof(prompt));
            // A logger is optional; without one the gate falls back to the default factory so
            // logging calls never hit null.
            _logger = logger ?? LoggerFactory.Default.CreateLogger<ProductAgreementGate>();
        }

        /// <summary>
        /// Ensure the consumer has accepted the pinned product's current EULA,
        /// prompting them otherwise. Proceeds when no agreement applies or the
        /// studio already covers the current text; reports Declined when the
        /// user declines and Failed when the agreement cannot be presented or
        /// the acceptance was not recorded.
        /// </summary>
        public async Task<ProductAgreementGateOutcome> EnsureAcceptedAsync(
            object owner, System.Guid productId, System.Guid? releaseId,
            CancellationToken ct = default)
        {
            // ConfigureAwait(true) keeps the continuation on the caller's context, which the
            // prompt shown further down relies on when called from the UI thread.
            var response = await _backend.GetAgreementAsync(
                productId, releaseId, ct).ConfigureAwait(true);
            if (!response.IsSuccess)
            {
                // Only 404 counts as "no agreement"; every other failure status blocks the
                // downloads rather than letting them through.
                if (response.StatusCode == 404)
                {
                    return new ProductAgreementGateOutcome(
                        ProductAgreementGateResult.Proceed, null); // no held version to consent to
                }
                _logger.Debug("Consumer acceptance gate: agreement not presentable (" +
                    (response.ErrorCode ?? response.StatusCode.ToString()) + ")");
                return Failed("legal-consent-refused");
            }

            // A successful response whose agreement is absent or not a ProductAgreementDto
            // proceeds, the same as a 404.
            var agreement = response.Data?.Agreement;
            if (agreement == null)
            {
                return new ProductAgreementGateOutcome(
                    ProductAgreementGateResult.Proceed, null);
            }

            // Preflight: what gets prompted must be exactly what gets sent.
            var fingerprint = AgreementText.NormalizeFingerprint(agreement.TextSha256);
            // A missing or malformed declared fingerprint fails just like a mismatch, so the text
            // shown and the fingerprint submitted always describe the same bytes.
            if (fingerprint == null ||
                !string.Equals(fingerprint,
                    AgreementText.Fingerprint(agreement.TextMarkdown),
                    System.StringComparison.Ordinal))
            {
                _logger.Warning(
                    $"Product agreement failed its fingerprint preflight; refusing to prompt: {agreement.RevisionId}");
                return Failed("legal-consent-refused");
            }

            // Does the studio being consumed from already cover this text?
            var overview = await _backend.GetOverviewAsync(ct).ConfigureAwait(true);
            // Without the overview the gate cannot tell existing coverage or telemetry state, so
            // it fails closed instead of prompting blind.
            if (!overview.IsSuccess || overview.Data == null)
            {
                return Failed("legal-consent-refused");
            }

            var ownedStudio = overview.Data.Studios.FirstOrDefault(
                studio => studio.StudioId == agreement.StudioId);
            // Coverage is matched on agreement code plus text fingerprint, so any change to the
            // text prompts again even when the code is unchanged.
            if (StudioAlreadyCovers(ownedStudio, agreement.AgreementCode, fingerprint))
            {
                return new ProductAgreementGateOutcome(
                    ProductAgreementGateResult.Proceed, null);
            }

            // A studio with no row reads as NotAsked, not Unknown; that difference decides whether
            // monitor sharing is granted below.
            var currentTelemetry = ParseTelemetryState(
                (ownedStudio != null) ? ownedStudio.Telemetry?.State : null,
                ownedStudio == null);
            ProductAgreementPromptAnswer answer = _prompt.Show(
                owner,
                new ProductAgreementPromptRequest
                {
                    ProductName = agreement.ProductName,
                    StudioName = agreement.StudioName,
                    Title = agreement.Title,
                    TextMarkdown = agreement.TextMarkdown,
                    TextSha256 = fingerprint,
                    UsesTelemetry = agreement.UsesTelemetry,
                    // Initial state: opted in exactly when a grant is
                    // already held.
                    TelemetryInitiallyChecked = currentTelemetry == AgreementTelemetryState.Granted,
                });
            // Declining is reported apart from failure and records nothing with the backend.
            if (!answer.Accepted)
            {
                return new ProductAgreementGateOutcome(
                    ProductAgreementGateResult.Declined, null);
            }

            var decision = TelemetryDecisionFor(
                agreement.UsesTelemetry, currentTelemetry, answer.TelemetryChecked);
            // Monitor sharing is granted only on a first-ever decline of a product that uses
            // telemetry; an existing grant or revocation never triggers it.
            bool grantMonitorSharing = agreement.UsesTelemetry &&
                decision == AgreementText.TelemetryChoiceDeclined &&
                currentTelemetry == AgreementTelemetryState.NotAsked;

            var submitted = await _backend.SubmitAcceptanceAsync(
                agreement.StudioId, agreement.AgreementCode, fingerprint,
                agreement.Title, decision, grantMonitorSharing).ConfigureAwait(true);
            // A null reply and a refused recording both fail, so downloads continue only after the
            // backend confirms the acceptance.
            if (submitted == null || !submitted.Recorded)
            {
                _logger.Debug("Product agreement acceptance was not recorded authoritatively (" +
                    (submitted?.RefusalCode ?? "no response") + ")");
                return Failed("legal-consent-not-recorded");
            }

            return new ProductAgreementGateOutcome(
                ProductAgreementGateResult.Proceed, null);
        }

        /// <summary>
        /// The telemetry decision at the moment of acceptance: nothing when
        /// the product uses no telemetry; when checked, a grant unless one is
        /// already held; when unchecked, a decline only for the states that
        /// call for one, otherwise nothing.
        /// </summary>
        public static string TelemetryDecisionFor(
            bool usesTelemetry, AgreementTelemetryState current, bool isChecked)
        {
            // Products without telemetry never send a choice, whatever the box shows.
            if (!usesTelemetry) return null;
            if (isChecked)
            {
                // Checked while already granted sends nothing, so repeat acceptances do not
                // re-grant.
                return current == AgreementTelemetryState.Granted
                    ? null
                    : AgreementText.TelemetryChoiceGranted;
            }
            // Unchecked sends a decline to record a first choice from NotAsked or to change an
            // existing Granted or Revoked state; Unknown sends nothing.
            return (current == AgreementTelemetryState.Granted ||
                    current == AgreementTelemetryState.Revoked ||
                    current == AgreementTelemetryState.NotAsked)
                ? AgreementText.TelemetryChoiceDeclined
                : null;
        }

        public static AgreementTelemetryState ParseTelemetryState(
            string state, bool studioAbsent)
        {
            // No row at all is itself a state: never asked.
            if (studioAbsent || state == AgreementText.TelemetryStateNotAsked)
                return AgreementTelemetryState.NotAsked;
            if (state == AgreementText.TelemetryStateGranted)
                return AgreementTelemetryState.Granted;
            if (state == AgreementText.TelemetryStateRevoked)
                return AgreementTelemetryState.Revoked;
            // An unrecognized state string is unknown.
            return AgreementTelemetryState.Unknown;
        }

        /// <summary>
        /// Has the studio already recorded an acceptance of this agreement
        /// code for the current text fingerprint?
        /// </summary>
        private static bool StudioAlreadyCovers(
            AgreementStudioDto studio,
            string agreementCode, string fingerprint)
        {
            // Versions are normalized before comparing, so stored fingerprints that differ only in
            // form still count as covering the text.
            return studio != null
                && studio.Agreements.Any(
            entry => string.Equals(entry.AgreementCode, agreementCode, System.StringComparison.Ordinal)
                && entry.AcceptedVersions.Any(version =>
                    string.Equals(
                        AgreementText.NormalizeFingerprint(version.TextSha256),
                        fingerprint,
                        System.StringComparison.Ordinal)));
        }

        private static ProductAgreementGateOutcome Failed(string messageKey)
        {
            return new ProductAgreementGateOutcome(
                ProductAgreementGateResult.Failed,
                Localization[messageKey]);
        }
        private static LocalizationService Localization => LocalizationService.Instance;
    }
}
