using System.Globalization;

namespace IxveLor.Infrastructure.Localization;

/// <summary>
/// Culture-aware plural selection, replacing hand-rolled two-form selectors that printed wrong forms
/// such as "5 предварительных заказа" into Russian strings.
/// <para>Form chosen per locale rule: ru → the three-form (one / few / many) category,
/// EVERY OTHER locale → one / many (English included).</para></summary>
public static class PluralForms
{
    /// <summary>The plural category the three- and two-form branches distinguish by.</summary>
    public enum Form
    {
        One,
        Few,
        Many
    }

    /// <summary>
    /// The resource-key suffix for <paramref name="count"/> in the UI culture —
    /// "_One" / "_Few" / "_Many" — ready to append to a <c>Xxx_Y</c> resource base
    /// (e.g. <c>"Offline_Grace_Y"</c> + <c>Suffix(count)</c>).
    /// </summary>
    /// <remarks>Uses the current UI translation language (the language the user actually sees).
    /// Plumbing that must be IDENTICAL on every machine (a CLI argument to a child process) passes a
    /// culture explicitly — see <see cref="Suffix(int, CultureInfo)"/>.</remarks>
    public static string Suffix(int count) => Suffix(count, LocalizationService.Instance.CurrentCulture);

    /// <summary>
    /// The resource-key suffix for <paramref name="count"/> in an explicit culture — for
    /// machine-invariant command lines, where the operator's display language must not change the
    /// invocation. A null culture is a programmer error.
    /// </summary>
    public static string Suffix(int count, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // Every form other than One and Few maps to "_Many". A two-form culture therefore never
        // produces "_Few".
        return Choose(count, culture) switch
        {
            Form.One => "_One",
            Form.Few => "_Few",
            _ => "_Many"
        };
    }

    /// <summary>
    /// The plural category for <paramref name="count"/> under the culture's cardinal rules
    /// (count taken by absolute value — counts are amounts, not signed).
    /// </summary>
    public static Form Choose(int count, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // Math.Abs(int.MinValue) throws OverflowException, so that single value is outside the
        // accepted range.
        var n = Math.Abs(count);
        // Only the language part of the culture is checked, so "ru-RU" and "ru-UA" both take the
        // Russian rule.
        if (!IsRussian(culture))
            return ChooseTwoForm(n);
        return ChooseRussian(n);
    }

    private static bool IsRussian(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName.Equals("ru", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// CLDR cardinal rule for Russian: one — n%10==1 and n%100!=11; few — n%10 in 2..4 and
    /// n%100 not in 12..14; many — the remaining (0, 5..20, …, incl. the teens 11..14).
    /// </summary>
    private static Form ChooseRussian(int n)
    {
        var lastTwo = n % 100;
        // The teens are checked first. 11 and 111 give Many even though their last digit is 1, and
        // 12–14 give Many even though their last digit is 2–4.
        if (lastTwo is >= 11 and <= 14)
            return Form.Many;

        // Examples: 1, 21 and 101 give One; 2, 23 and 104 give Few; 0, 5 and 25 give Many.
        return (n % 10) switch
        {
            1 => Form.One,
            2 or 3 or 4 => Form.Few,
            _ => Form.Many
        };
    }

    /// <summary>Two-form fallback for every non-Russian locale: one only for exactly 1.</summary>
    private static Form ChooseTwoForm(int n) => n == 1 ? Form.One : Form.Many;
}
