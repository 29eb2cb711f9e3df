/*
 * Loads each culture in turn and compares its table against the keys that the source scan found.
 * Missing texts are detected by the bracketed-key fallback. Placeholders are checked per key, both
 * between the two languages and against the smallest argument count any caller passes.
 * InEachCulture switches the shared service and always restores the default culture, which is why
 * the class shares a collection with the other localization tests.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.ViewModels;
using Xunit;
using Xunit.Abstractions;

namespace IxveLor.Tests.Infrastructure;

/// <summary>
/// The Russian and English tables LocalizationService loads, against the keys the source files of
/// the five parts name (<see cref="SourceKeys"/>). When a part brings in new keys, the first test
/// lists each key without a text with the place that names it.
/// </summary>
[Collection(nameof(LocalizationService))]
public class InterfaceTablesTests
{
    /// <summary>
    /// The scan runs once, on first use, and is shared by every test in the class.
    /// </summary>
    private static readonly Lazy<SourceKeys.Result> Found = new(() => SourceKeys.Scan(SourceKeys.RepositoryRoot()));
    private static readonly string[] Cultures = { "ru-RU", "en-US" };

    private readonly ITestOutputHelper _output;

    public InterfaceTablesTests(ITestOutputHelper output) => _output = output;

    private static LocalizationService Loc => LocalizationService.Instance;

    [Fact]
    public void Every_key_the_code_names_has_a_text_in_Russian_and_English()
    {
        var uses = Found.Value.Uses.GroupBy(u => u.Key, StringComparer.Ordinal).ToList();
        // A lower bound, so a scan that finds almost nothing cannot pass by having nothing to
        // check.
        Assert.True(uses.Count > 1000, "the scan found only " + uses.Count + " keys");
        var missing = new List<string>();
        InEachCulture(culture =>
        {
            foreach (var key in uses)
                if (Loc[key.Key] == "[" + key.Key + "]")
                    missing.Add($"{culture} {key.Key}  ({Where(key.First())})");
        });

        // Expressions the scan could not follow are reported in the output but do not fail the
        // test.
        foreach (var u in Found.Value.Unresolved)
            _output.WriteLine($"not followed: {u.Expression}  ({u.File}:{u.Line})");
        Assert.True(missing.Count == 0, "keys with no text:\n" + string.Join("\n", missing));
    }

    [Fact]
    public void Placeholders_fit_the_arguments_each_caller_passes_and_match_across_the_languages()
    {
        var wrong = new List<string>();
        var texts = new Dictionary<string, Dictionary<string, string>>();
        // Snapshots every key's text per culture, since the service holds only one culture at a
        // time.
        InEachCulture(culture => texts[culture] = Found.Value.Uses.Select(u => u.Key).Distinct()
            .ToDictionary(k => k, k => Loc[k], StringComparer.Ordinal));

        foreach (var key in Found.Value.Uses.GroupBy(u => u.Key, StringComparer.Ordinal))
        {
            var ru = Placeholders(texts["ru-RU"][key.Key]);
            var en = Placeholders(texts["en-US"][key.Key]);
            // Both languages must use the same placeholder indexes.
            if (!ru.SetEquals(en))
                wrong.Add($"{key.Key}: ru {{{string.Join(",", ru)}}} en {{{string.Join(",", en)}}}");

            // Only calls that show their arguments count: a text read plainly may be formatted later.
            var calls = key.Where(u => u.Args != null).ToList();
            if (calls.Count == 0) continue;
            // The caller with the fewest arguments sets the limit, so a text with {2} is flagged
            // if any caller passes only two arguments.
            var fewest = calls.Min(u => u.Args!.Value);
            foreach (var culture in Cultures)
            {
                var text = texts[culture][key.Key];
                if (Placeholders(text).Any(i => i >= fewest))
                    wrong.Add($"{culture} {key.Key}: a placeholder past the {fewest} argument(s) of {Where(calls.First(u => u.Args == fewest))}");
                else if (fewest > 0 && !Formats(text, fewest))
                    wrong.Add($"{culture} {key.Key}: not a format for {fewest} argument(s): {text}");
            }
        }

        Assert.True(wrong.Count == 0, string.Join("\n", wrong));
    }

    [Fact]
    public void A_plural_key_picks_the_Russian_form_for_1_3_and_5()
    {
        InEachCulture(culture =>
        {
            // An API token's expiry line, as the token list shows it.
            var texts = new[] { 1, 3, 5 }.Select(ApiTokenAttentionRules.InText).ToArray();
            if (culture == "ru-RU")
                Assert.Equal(new[] { "через 1 день", "через 3 дня", "через 5 дней" }, texts);
            else
                Assert.Equal(new[] { "in 1 day", "in 3 days", "in 5 days" }, texts);
        });
    }

    /// <summary>
    /// The default culture is restored even when a check throws, so later tests see a known state.
    /// </summary>
    private static void InEachCulture(Action<string> check)
    {
        try
        {
            foreach (var culture in Cultures)
            {
                Loc.SetCulture(culture);
                check(culture);
            }
        }
        finally
        {
            Loc.SetCulture(LocalizationService.DefaultCultureName);
        }
    }

    private static string Where(SourceKeys.Use use) => use.Line > 0 ? use.File + ":" + use.Line : use.File;

    /// <summary>
    /// Escaped braces are removed first, then the index is captured past any alignment or format,
    /// so {1,-5:N2} yields 1.
    /// </summary>
    private static HashSet<int> Placeholders(string text) =>
        Regex.Matches(text.Replace("{{", string.Empty).Replace("}}", string.Empty), @"\{(\d+)(?:,-?\d+)?(?::[^}]*)?\}")
            .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToHashSet();

    private static bool Formats(string text, int args)
    {
        try
        {
            // Each argument is the number 1; only whether formatting throws matters.
            string.Format(CultureInfo.InvariantCulture, text, Enumerable.Repeat((object)1, args).ToArray());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
