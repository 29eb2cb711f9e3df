/*
 * Pins the service's fallback and plural behaviour. A missing or null key reads as the key in
 * brackets and never throws, even with arguments, and a payment decline helper treats that
 * bracketed text as absent. Test strings added under Test_ names check Russian and English plural
 * forms, a format with too few arguments, and the change notifications raised when the culture
 * switches.
 */
using System.ComponentModel;
using IxveLor.Infrastructure.Localization;
using Xunit;

namespace IxveLor.Tests.Infrastructure;

[Collection(nameof(LocalizationService))]
public class LocalizationServiceTests
{
    private static LocalizationService Loc => LocalizationService.Instance;

    [Fact]
    public void A_key_with_no_text_reads_as_the_bracketed_key_and_never_throws()
    {
        Assert.Equal("[Test_NoSuchKey]", Loc["Test_NoSuchKey"]);
        Assert.Equal("[Test_NoSuchKey]", Loc.GetString("Test_NoSuchKey", 5, "x"));
        // A null key gives empty brackets.
        Assert.Equal("[]", Loc[null!]);

        // PaymentDeclineText sees the bracketed key as absent: the server's own text is shown,
        // never "[Payment_Decline_NO_SUCH_CODE]".
        Assert.Equal("Карта отклонена банком", PaymentDeclineText.Resolve("no_such_code", "RU", "Карта отклонена банком"));
    }

    [Fact]
    public void Plural_keys_follow_the_culture_set_on_the_service_and_refresh_bindings()
    {
        Loc.AddStrings("ru", new Dictionary<string, string>
        {
            ["Test_Days_One"] = "{0} день", ["Test_Days_Few"] = "{0} дня", ["Test_Days_Many"] = "{0} дней",
            ["Test_Bad"] = "{0} {1}",
        });
        // English gets no Few text; the expectations below resolve 3 and 22 to the Many text.
        Loc.AddStrings("en", new Dictionary<string, string> { ["Test_Days_One"] = "{0} day", ["Test_Days_Many"] = "{0} days" });
        var raised = new List<string?>();
        var cultureEvents = 0;
        PropertyChangedEventHandler onChanged = (_, e) => raised.Add(e.PropertyName);
        EventHandler onCulture = (_, _) => cultureEvents++;
        Loc.PropertyChanged += onChanged;
        Loc.CultureChanged += onCulture;
        try
        {
            Loc.SetCulture("ru-RU");
            string Days(int n) => Loc.GetString("Test_Days" + PluralForms.Suffix(n), n);
            // Russian forms: 11 takes Many although it ends in 1, 22 takes Few, and 25 takes Many.
            Assert.Equal(["1 день", "3 дня", "11 дней", "22 дня", "25 дней"], new[] { 1, 3, 11, 22, 25 }.Select(Days));
            // A format that asks for more arguments than given yields the text, not an exception.
            Assert.Equal("{0} {1}", Loc.GetString("Test_Bad", 1));

            raised.Clear();
            Loc.SetCulture("en-US");
            Assert.Equal(["1 day", "3 days", "22 days"], new[] { 1, 3, 22 }.Select(Days));
            // Item[] is the indexer name that WPF bindings on the service refresh on.
            Assert.Contains("Item[]", raised);
            Assert.Equal(1, cultureEvents);
        }
        finally
        {
            Loc.PropertyChanged -= onChanged;
            Loc.CultureChanged -= onCulture;
            Loc.SetCulture(LocalizationService.DefaultCultureName);
        }
    }
}
