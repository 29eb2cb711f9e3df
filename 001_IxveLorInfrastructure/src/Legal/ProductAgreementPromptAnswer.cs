namespace IxveLor.Infrastructure.Legal;

/// <summary>Die Antwort des Annahmedialogs.</summary>
public sealed record ProductAgreementPromptAnswer(bool Accepted, bool TelemetryChecked);
