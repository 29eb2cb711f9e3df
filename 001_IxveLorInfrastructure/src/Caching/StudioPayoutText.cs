using IxveLor.Infrastructure.ApiClient;
using System.Globalization;

namespace IxveLor.Infrastructure.Caching;

/// <summary>
/// Текстовые фрагменты денежного статуса в карточке студии:
/// «Доступно к выводу», плашка «Ждет выплаты», «Долг студии».
/// Чистые функции: локализатор и культура передаются снаружи.
/// </summary>
public static class StudioPayoutText
{
    /// <summary>«Доступно к выводу» + сумма. Нет данных — текст «нет данных».</summary>
    public static string Available(decimal? available, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // Missing data shows text, unlike Pending and Debt, which return null so the caller can
        // hide the badge.
        if (available is not { } amount)
        {
            return loc("AdminQueue_NoData");
        }

        // The amount is formatted with the current culture first, then placed into the localized
        // money template.
        return string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_MoneyFmt"), MoneyText.Number(amount, CultureInfo.CurrentCulture));
    }

    /// <summary>Плашка «Ждет выплаты». Нет данных / нулевая — null.</summary>
    public static string? Pending(decimal? pending, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // Zero and negative amounts are treated like missing data, so no badge is shown for them.
        if (pending is not { } amount || amount <= 0)
        {
            return null;
        }

        // Two templates are nested: the money template fills the amount, and its result fills the
        // pending template.
        return string.Format(
            CultureInfo.CurrentCulture,
            loc("AdminStudios_PayoutPendingFmt"),
            string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_MoneyFmt"), MoneyText.Number(amount, CultureInfo.CurrentCulture)));
    }

    /// <summary>«Долг студии». Нет данных / нулевой — null.</summary>
    public static string? Debt(decimal? debt, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // As with Pending, only a positive debt produces text.
        if (debt is not { } amount || amount <= 0)
        {
            return null;
        }

        return string.Format(
            CultureInfo.CurrentCulture,
            loc("AdminStudios_DebtFmt"),
            string.Format(CultureInfo.CurrentCulture, loc("AdminQueue_MoneyFmt"), MoneyText.Number(amount, CultureInfo.CurrentCulture)));
    }
}
