namespace IxveLor.Infrastructure.Legal;

/// <summary>
/// Das Ergebnis der Vorabfrage vor einem Produktstart. <see cref="Result"/> gibt mit <see cref="CanProceed"/> den Start frei.
/// Bei <see cref="ProductAgreementGateResult.Declined"/> und <see cref="ProductAgreementGateResult.Failed"/> traegt
/// <see cref="FailureCode"/> einen stabilen Code fuer die Telemetrie.
/// </summary>
public sealed record ProductAgreementGateOutcome(ProductAgreementGateResult Result, string? Message = null)
{
    /// <summary>
    /// Every result other than Proceed blocks the start.
    /// </summary>
    public bool CanProceed => this.Result == ProductAgreementGateResult.Proceed;

    /// <summary>
    /// Der Telemetrie-Code des Fehlerfalls. Eine Ablehnung und ein gescheitertes Abwarten sind zwei verschiedene Codes, weil sie in der Auswertung anders zu deuten sind.
    /// </summary>
    public string FailureCode => this.Result == ProductAgreementGateResult.Declined ? DeclinedCode : FailedCode;

    /// <summary>Der Code, wenn der Nutzer die Zustimmung verweigert oder der Entscheid ausbleibt.</summary>
    public const string DeclinedCode = "AGREEMENT_DECLINED";

    /// <summary>Der Code, wenn die Zustimmung nicht eingeholt oder festgehalten werden konnte.</summary>
    public const string FailedCode = "AGREEMENT_NOT_RECORDED";
}
