/*
 * Tests check the money and date formatting of PageHelpers. Every call passes an explicit culture,
 * so results do not depend on the machine's culture.
 */
using System.Globalization;
using IxveLor.Infrastructure.Wpf.Helpers;
using Xunit;

namespace IxveLor.Tests.Wpf;

public class PageHelpersTests
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    [Fact]
    public void FormatCurrency_groups_by_culture_drops_zero_kopecks_and_defaults_to_roubles()
    {
        // No currency means roubles, and zero kopecks are dropped. 1990.50 also loses its trailing
        // zero and shows as "1,990.5". "usd" maps to "$" regardless of case, an unmapped "CHF" is
        // shown as its code, and ru-RU uses a decimal comma.
        Assert.Equal("1,990 ₽", PageHelpers.FormatCurrency(1990m, null, En));
        Assert.Equal("1,990.5 $", PageHelpers.FormatCurrency(1990.50m, "usd", En));
        Assert.Equal("12,34 CHF", PageHelpers.FormatCurrency(12.34m, "CHF", Ru));
        Assert.Equal("₸", PageHelpers.CurrencySymbol("KZT"));
        Assert.Equal("₽", PageHelpers.CurrencySymbol());
        Assert.Equal("₽", PageHelpers.CurrencySymbol(""));
    }

    [Fact]
    public void FormatDate_shows_the_time_only_when_asked()
    {
        var at = new DateTime(2026, 3, 7, 14, 5, 0);

        // The time is appended only when the second argument is true.
        Assert.Equal("07.03.2026", PageHelpers.FormatDate(at, false, Ru));
        Assert.Equal("07.03.2026 14:05", PageHelpers.FormatDate(at, true, Ru));
        Assert.Equal("3/7/2026", PageHelpers.FormatDate(at, false, En));
    }
}
