using System.Globalization;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
///     Soft guidance for the editor's Short description: the portal truncates what consumers see at
///     150 characters, so the editor shows a counter and a note near / over that limit. It's guidance
///     only.
///
///     Pure and WPF-free, so the guard is unit-testable.
/// </summary>
public static class ProductShortDescriptionCheck
{
    /// <summary>The Product Portal's consumer-facing short-description cap.</summary>
    public const int MaxLength = 150;

    /// <summary>Length above which the editor surfaces the "may be cut" note.</summary>
    public const int WarnAbove = 110;

    /// <summary>Counter text: "112 / 150" (InvariantCulture — numeric, locale-independent).</summary>
    public static string CounterText(string? text) =>
        string.Format(CultureInfo.InvariantCulture, "{0} / {1}", Length(text), MaxLength);

    /// <summary>True when the text risks being cut on the portal (above WarnAbove).</summary>
    public static bool MayBeTruncated(string? text) => Length(text) > WarnAbove;

    /// <summary>
    ///     The guidance note for the editor, or null when there's nothing to say (no text yet). The
    ///     phrase is culture-keyed; the number is formatted in the current culture.
    /// </summary>
    public static string? LengthNote(string? text, Func<string, string> loc)
    {
        // Checked before the empty-text early return, so a null loc throws even when there is no
        // text.
        ArgumentNullException.ThrowIfNull(loc);
        var len = Length(text);
        if (len == 0) return null;

        // The localised phrase becomes the format string, so each translation must keep the {0:N0}
        // placeholder. Both phrases show WarnAbove, never MaxLength. For example, 112 characters
        // gives "Over 110 characters…"; N0 adds group separators in the current culture.
        return string.Format(CultureInfo.CurrentCulture,
            loc(MayBeTruncated(text)
                ? "Over {0:N0} characters — the consumer catalog may cut this"
                : "Consumer catalog shows about {0:N0} characters"),
            WarnAbove);
    }

    /// <summary>
    /// Counts UTF-16 code units, so a surrogate-pair character counts as 2. Null counts as 0.
    /// </summary>
    private static int Length(string? text) => text?.Length ?? 0;
}
