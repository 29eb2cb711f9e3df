/*
 * Declares the enums that describe legal-agreement state: telemetry consent, agreement acceptance,
 * where a state came from, the result of a write, and the kind of change reported.
 */
namespace IxveLor.SDK.Legal;

/// <summary>
/// Each enum in this file reserves zero for Unknown, so a default or unset value never reads as a
/// real answer.
/// </summary>
public enum TelemetryConsent
{
    Unknown = 0,
    NotAsked = 1,
    Granted = 2,
    Revoked = 3,
}

public enum AgreementAcceptance
{
    Unknown = 0,
    Accepted = 1,
    NotAccepted = 2,
}

public enum AgreementStateSource
{
    Unknown = 0,
    Account = 1,
    Machine = 2,
    Consent = 3,
}

public enum AgreementWriteOutcome
{
    Unknown = 0,
    Stored = 1,
    Invalid = 2,
    /// <summary>Транспорт/служба недоступны — точка состояния ЯВНО нерабочая (не тихий отказ).</summary>
    Failed = 3,
}

public enum AgreementChangeKind
{
    Unknown = 0,
    TelemetryConsentChanged = 1,
    AcceptanceChanged = 2,
}
