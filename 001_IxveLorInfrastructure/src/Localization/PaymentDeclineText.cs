namespace IxveLor.Infrastructure.Localization;

/// <summary>
/// Turns a declined purchase's structured reason code into client-localized text.
/// <para>
/// The API sends a stable ASCII <c>error_code</c> (e.g. <c>CARD_REJECTED</c>). <see cref="KeyFor"/>
/// turns that code into <c>"Payment_Decline_CARD_REJECTED"</c>, which is looked up in the client's
/// localized resources, so the window renders text in the client's own locale.
/// </para>
/// <para>
/// The server's own text is only a FALLBACK: on a Russian interface it is shown as-is; on any other
/// interface it is shown only when there is no reason code and it contains no Cyrillic — otherwise the
/// generic decline entry is shown instead (see <see cref="Resolve"/>).
/// </para>
/// </summary>
public static class PaymentDeclineText
{
    private const string Prefix = "Payment_Decline_";

    /// <summary>Reason codes that describe the issuer's refusal — the places where the foreign-card
    /// hint can be shown without contradicting what was reported.</summary>
    private static readonly string[] HintCodes = { "GENERAL_DECLINE", "CALL_ISSUER", "ISSUER_UNAVAILABLE" };

    /// <summary>
    /// Returns the text to show for a declined purchase, or <c>null</c> when there is nothing
    /// client-safe to say — in which case the caller shows its own generic resource.
    /// </summary>
    /// <param name="reasonCode">The API's <c>error_code</c>; null or "" when there is no structured
    /// code.</param>
    /// <param name="issuerCountry">The API's two-letter code for the country of issue (<c>CN</c>, <c>US</c>…),
    /// or null when the server could not establish it.</param>
    /// <param name="serverText">The API's <c>detail</c> string — the last-resort fallback.</param>
    public static string? Resolve(string? reasonCode, string? issuerCountry, string? serverText)
    {
        // When a known code has its own resource, that text wins. The server text is used only
        // when the code is blank, malformed, reserved or has no resource.
        var byCode = ByCode(reasonCode);
        var reason = byCode ?? FallbackText(reasonCode, serverText);
        if (reason is null) return null;

        // The hint is appended after the reason with a single space, and only when a hint resource
        // exists. A missing hint entry leaves the reason unchanged.
        if (IsForeign(issuerCountry) && HintApplies(reasonCode, byCameFromCode: byCode is not null))
        {
            var hint = Lookup("Payment_Decline_FOREIGN_CARD_HINT");
            if (hint is not null) return reason + " " + hint;
        }

        return reason;
    }

    /// <summary>Whether the foreign-card hint may be appended. Text that did not come from a known
    /// code's own resource always takes the hint; a known code takes it only when it is one of
    /// <see cref="HintCodes"/>.</summary>
    private static bool HintApplies(string? reasonCode, bool byCameFromCode)
    {
        var key = KeyFor(reasonCode);
        // A null key means the code was blank, malformed or reserved, so the text came from the
        // fallback path.
        if (key is null) return true;                     // the server's own (unknown code) text

        // Fallback text (server's or generic) is not contradicted by the hint.
        if (!byCameFromCode) return true;

        // key == "Payment_Decline_" + reasonCode, so strip it back to the code. HintCodes holds the
        // resource-name TAILS ("GENERAL_DECLINE", …).
        var code = key[Prefix.Length..];
        // The comparison is ordinal and case-sensitive, but KeyFor has already upper-cased the
        // code. "call_issuer" matches "CALL_ISSUER".
        return Array.IndexOf(HintCodes, code) >= 0;
    }

    private static string? ByCode(string? reasonCode)
    {
        var key = KeyFor(reasonCode);
        return key is null ? null : Lookup(key);
    }

    private static string? FallbackText(string? reasonCode, string? serverText)
    {
        // On a Russian interface the server text is shown as-is, even when a reason code was sent.
        // It is null only when that text is blank.
        if (IsRussianInterface())
            return string.IsNullOrWhiteSpace(serverText) ? null : serverText;

        // A refusal the client could not recognise, or server text in Cyrillic, shows the client's
        // generic dictionary entry instead. Otherwise the server text stays verbatim.
        if (!string.IsNullOrWhiteSpace(reasonCode) || ContainsCyrillic(serverText))
            return Lookup("Payment_Decline_GENERIC"); // null only if that entry is removed — then nothing is shown

        return string.IsNullOrWhiteSpace(serverText) ? null : serverText;
    }

    /// <summary>
    /// Maps an API <c>error_code</c> to the resource key that holds its client string, or null when
    /// the code is blank, contains characters other than A–Z, 0–9 and '_', or is reserved.
    /// </summary>
    public static string? KeyFor(string? reasonCode)
    {
        if (string.IsNullOrWhiteSpace(reasonCode)) return null;

        // The code is trimmed and upper-cased before the check. " card_rejected " becomes the key
        // "Payment_Decline_CARD_REJECTED".
        var trimmed = reasonCode.Trim().ToUpperInvariant();
        foreach (var ch in trimmed)
            if (ch is not (>= 'A' and <= 'Z') and not (>= '0' and <= '9') and not '_')
                return null;

        // "GENERIC" and "FOREIGN_CARD_HINT" are resource keys of their own, not decline codes.
        if (trimmed is "GENERIC" or "FOREIGN_CARD_HINT") return null;

        return Prefix + trimmed;
    }

    private static string? Lookup(string key)
    {
        var value = LocalizationService.Instance[key];
        // A missing entry comes back as "[key]" or empty. Both are treated as absent, so the
        // bracketed key is never shown to the user.
        return !string.IsNullOrEmpty(value) && value != "[" + key + "]" ? value : null;
    }

    private static bool IsForeign(string? issuerCountry)
    {
        // Only a non-blank country other than "RU" counts as foreign. Null or blank means unknown,
        // and unknown never gets the hint.
        return !string.IsNullOrWhiteSpace(issuerCountry)
            && !string.Equals(issuerCountry.Trim(), "RU", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRussianInterface()
    {
        return string.Equals(LocalizationService.Instance.CurrentCulture.TwoLetterISOLanguageName,
            "ru", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsCyrillic(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var ch in text)
            if (ch is >= '\u0410' and <= '\u044F' or '\u0401' or '\u0451') // А–я plus Ё / ё
                return true;
        return false;
    }
}
