using System.Globalization;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>Общие для страниц панели форматы денег и дат и сообщение об отменённой операции.</summary>
public static partial class PageHelpers
{
    /// <summary>Валюта, в которой работает панель, когда сумма пришла без валюты.</summary>
    public const string DefaultCurrency = "RUB";

    /// <summary>Шаблоны отображения.</summary>
    public static class L
    {
        /// <summary>Сумма ({0}, без копеек, если их нет) и знак валюты ({1}) за ней.</summary>
        public const string PlanAmountPattern = "{0:#,0.##} {1}";
    }

    /// <summary>Знак валюты по коду ISO; неизвестный код показывается как есть.</summary>
    public static string CurrencySymbol(string? currency = DefaultCurrency)
    {
        var code = string.IsNullOrWhiteSpace(currency) ? DefaultCurrency : currency.Trim().ToUpperInvariant();
        return code switch
        {
            "RUB" or "RUR" => "₽",
            "USD" => "$",
            "EUR" => "€",
            "KZT" => "₸",
            "BYN" => "Br",
            "UAH" => "₴",
            "GBP" => "£",
            _ => code
        };
    }

    /// <summary>
    /// Сумма со знаком валюты по <see cref="L.PlanAmountPattern"/>: разряды группируются по
    /// культуре, копейки показываются, только когда они есть.
    /// </summary>
    public static string FormatCurrency(decimal amount, string? currency = null, CultureInfo? culture = null)
    {
        return string.Format(culture ?? CultureInfo.CurrentCulture, L.PlanAmountPattern, amount, CurrencySymbol(currency));
    }

    /// <summary>Дата (с временем, если просили) в формате культуры интерфейса.</summary>
    public static string FormatDate(DateTime date, bool includeTime = true, CultureInfo? culture = null)
    {
        var c = culture ?? LocalizationService.Instance.CurrentCulture;
        return includeTime
            ? date.ToString("d", c) + " " + date.ToString("t", c)
            : date.ToString("d", c);
    }
}
