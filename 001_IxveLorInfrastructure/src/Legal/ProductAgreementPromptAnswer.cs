namespace IxveLor.Infrastructure.Legal;

/// <summary>Die Antwort des Annahmedialogs (LEGAL_EMBED.md §5.1).</summary>
public sealed record ProductAgreementPromptAnswer(bool Accepted, bool TelemetryChecked);
