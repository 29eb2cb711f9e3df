namespace IxveLor.Infrastructure.Legal;

/// <summary>
/// Was die einbettbare Vereinbarung fuer den Annahmedialog braucht: Produkt, Herausgeber und die Vereinbarung selbst.
/// Das Format mit einbettbaren Platzhaltern ist im Kontrakt <c>InfrastructureApi/LEGAL_EMBED.md</c> beschrieben.
/// </summary>
public sealed record ProductAgreementPromptRequest
{
    /// <summary>Der lesbare Produktname, der die Platzhalter <c>{product}</c> und <c>{productName}</c> fuellt.</summary>
    public string ProductName { get; init; } = string.Empty;

    /// <summary>Der lesbare Herausgebername, der die Platzhalter <c>{studio}</c> und <c>{studioName}</c> fuellt.</summary>
    public string StudioName { get; init; } = string.Empty;

    /// <summary>Die lesbare Ueberschrift der Vereinbarung im Dialog.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Der Wortlaut im AKTUELLEN Produktstand, mit eingesetzten Platzhaltern.</summary>
    public string TextMarkdown { get; init; } = string.Empty;

    /// <summary>Der SHA-256 des einbettbaren Wortlauts, der im Vorschlag mitgeschickt wird.</summary>
    public string TextSha256 { get; init; } = string.Empty;

    /// <summary>Ob die Vereinbarung den Anonymisierungs-Sonderfall kennt, ob also ein Telemetrie-Haken gezeichnet wird.</summary>
    public bool UsesTelemetry { get; init; }

    /// <summary>Was der Telemetrie-Haken beim Oeffnen zeigt.</summary>
    public bool TelemetryInitiallyChecked { get; init; }
}
