/*
 * Tests cover ShellSearchIndex: groups published under a key, searched by a normalized query,
 * ranked within each group, capped per group with a full match count, and followed by a catch-all
 * group built from the Actions delegate. Normalize folds the text both sides are compared on.
 */
using IxveLor.Infrastructure.Wpf;
using Xunit;

namespace IxveLor.Tests.Wpf;

public class ShellSearchIndexTests
{
    private static ShellSearchItem Item(string title, string subtitle = "") => new(title, subtitle, () => { });

    [Fact]
    public void Find_groups_matches_in_publish_order_ranks_titles_and_appends_the_catch_all()
    {
        // Actions gets the query trimmed but with its case kept, so "  ROAD " produces "Search
        // ROAD".
        var index = new ShellSearchIndex { ActionsTitle = "Server", Actions = q => new[] { Item("Search " + q) } };
        index.Publish("library", "Library", new[] { Item("Road Tools", "1.0"), Item("Civil Road", "2.0"), Item("Survey", "road kit") });
        index.Publish("catalog", "Catalog", new[] { Item("Pipes") });
        // Publishing "library" again replaces the earlier group rather than adding to it. "Pipes"
        // does not match, so the catalog group is absent.
        index.Publish("library", "Library", new[] { Item("Survey", "road kit"), Item("Civil Road"), Item("Road Tools"), Item("Broadband") });

        var groups = index.Find("  ROAD ");

        Assert.Equal(new[] { "library", ShellSearchIndex.CatchAllKey }, groups.Select(g => g.Key));
        // A republished key replaces its group; title prefix, then word start, then inside a word,
        // then subtitle.
        Assert.Equal(new[] { "Road Tools", "Civil Road", "Broadband", "Survey" }, groups[0].Items.Select(i => i.Title));
        // Total counts all four matches in the group.
        Assert.Equal(4, groups[0].Total);
        Assert.Equal("Search ROAD", groups[1].Items.Single().Title);
        Assert.Equal("Server", groups[1].Title);
    }

    [Fact]
    public void Find_caps_a_group_but_counts_every_match_and_clear_keeps_the_actions()
    {
        var index = new ShellSearchIndex { Actions = q => new[] { Item(q) } };
        // All eight titles match "item", which is more than a group shows.
        index.Publish("many", "Many", Enumerable.Range(1, 8).Select(i => Item("Item " + i)));

        var group = index.Find("item").First();
        Assert.Equal(ShellSearchIndex.MaxItemsPerGroup, group.Items.Count);
        Assert.Equal(8, group.Total);

        // Clear drops the published groups but keeps Actions, so the catch-all still answers.
        index.Clear();
        Assert.Equal(new[] { ShellSearchIndex.CatchAllKey }, index.Find("item").Select(g => g.Key));
        // A query that is only spaces yields no groups, not even the catch-all.
        Assert.Empty(index.Find("   "));
    }

    [Fact]
    public void Normalize_folds_case_accents_yo_and_spaces_but_keeps_short_i()
    {
        // Accents are removed, case is lowered, runs of spaces collapse to one and the ends are
        // trimmed.
        Assert.Equal("cafe creme", ShellSearchIndex.Normalize("  Café   Crème "));
        // "Ё" folds to "е" but "Й" only lowers to "й", and a null input gives an empty string.
        Assert.Equal("елка йод", ShellSearchIndex.Normalize("Ёлка ЙОД"));
        Assert.Equal(string.Empty, ShellSearchIndex.Normalize(null));
    }
}
