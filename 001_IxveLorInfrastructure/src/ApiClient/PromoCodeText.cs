/*
 * Formats promo-code fields into short strings for admin rows: discount, usage, binding and
 * validity period. Where a culture parameter exists, a null value falls back to the current
 * culture; Binding uses no culture.
 */
using System.Globalization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Формат полей промокода для строк администратора. Разметка остаётся без расчётов;
/// текст меняется в одном месте.
/// </summary>
public static class PromoCodeText
{
    public static string Discount(bool isPercent, decimal value, decimal? maxDiscount, Func<string, string> loc, IFormatProvider? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // A fixed-amount discount is shown as money, and maxDiscount is ignored.
        if (!isPercent)
        {
            return Money(value, culture);
        }

        // Example: value 15 with a cap of 500 gives "15%, " followed by the localized cap pattern
        // filled with the money text for 500.
        string text = value.ToString("0.##", culture) + "%";
        return maxDiscount is { } cap
            ? text + ", " + string.Format(culture, loc("AdminPromo_DiscountMaxFmt"), Money(cap, culture))
            : text;
    }

    public static string Usage(int used, int? limit, IFormatProvider? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // Example: 1234 uses with no limit gives "1,234/∞" under an en-US culture.
        return limit is { } max
            ? used.ToString("N0", culture) + "/" + max.ToString("N0", culture)
            : used.ToString("N0", culture) + "/∞";
    }

    /// <summary>Привязка промокода к продукту и аккаунту; «—» — без привязки.</summary>
    public static string Binding(string? productName, string? accountName)
    {
        return (string.IsNullOrEmpty(productName), string.IsNullOrEmpty(accountName)) switch
        {
            (false, false) => productName + ", " + accountName,
            (false, true) => productName!,
            (true, false) => accountName!,
            _ => "—",
        };
    }

    /// <summary>Оба конца могут отсутствовать независимо друг от друга.</summary>
    public static string Validity(DateTime? from, DateTime? until, IFormatProvider? culture = null)
    {
        if (from is null && until is null)
        {
            return "∞";
        }

        // A missing end is shown as a dash, so a period with only a start reads "<start>–—".
        string left = from?.ToString("dd.MM.yyyy", culture) ?? "—";
        string right = until?.ToString("dd.MM.yyyy", culture) ?? "—";
        return left + "–" + right;
    }

    private static string Money(decimal amount, IFormatProvider culture)
    {
        // The currency symbol follows the number after a space.
        return MoneyText.Number(amount, culture) + " " + PageHelpers.CurrencySymbol();
    }
}
