using System.Globalization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// RFC-4180 CSV building for the admin client's «Экспорт CSV» buttons.
/// </summary>
/// <remarks>
/// Pure and WPF-free so it is covered by contract tests on both targets — the same split as
/// <see cref="IxveLor.Infrastructure.Wpf.ViewModels.ConsentHistoryLine"/> and the other
/// presentation helpers in this folder.
/// </remarks>
public static class AdminCsv
{
    /// <summary>
    /// Semicolon, not a comma, so that decimal commas in values do not split cells.
    /// </summary>
    private const string Delimiter = ";";

    /// <summary>
    /// Only the first character is checked, so a trigger in the middle of a value is left
    /// unchanged.
    /// </summary>
    private const string FormulaTriggers = "=+-@\t\r";

    /// <summary>Encodes each value as a cell and joins the cells with the delimiter.</summary>
    public static string Line(params string[] values)
    {
        return string.Join(Delimiter, values.Select(Cell));
    }

    /// <summary>Quotes a cell and doubles any embedded quote (RFC-4180).</summary>
    public static string Cell(string? value)
    {
        var text = value ?? string.Empty;
        // Excel/WPS read a leading =,+,-,@ (and tab/CR) as a formula. A leading apostrophe is the
        // standard escape: it forces text yet is itself plain text everywhere else. Real negatives
        // stay bare numbers, which is what downstream parsers expect of CSV amounts.
        if (text.Length > 0 && FormulaTriggers.Contains(text[0]) && !IsPlainNumber(text))
        {
            // "-5" parses as a number and stays bare; "-cmd" or "=1+1" get an apostrophe in front,
            // for example "'=1+1".
            text = "'" + text;
        }
        // Every cell is quoted, so semicolons and line breaks inside a value stay part of that one
        // cell.
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
    private static bool IsPlainNumber(string text)
    {
        // Invariant culture: "-1,5" fails to parse and is prefixed, while "-1.5" and "-1,000" stay
        // bare.
        return decimal.TryParse(text,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out _);
    }
}
