using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.Serialization;
using IxveLor.Infrastructure.Updates;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// What changed between two packages. Deserialised from the
/// <c>IxveLor.Api/diff</c> body, so the two sides are one contract.
/// </summary>
public class PackageDiff
{
    /// <summary><c>ok</c>, <c>incomplete</c>, <c>no-previous</c>, <c>previous-not-checked</c>, <c>current-not-checked</c>, <c>distribution-type-changed</c>.</summary>
    [JsonPropertyName("state")]
    public string? State { get; set; }

    /// <summary>The release it is compared against. Null when there is no single source manifest to cite.</summary>
    [JsonPropertyName("previousReleaseId")]
    public Guid? PreviousReleaseId { get; set; }

    /// <summary>The previous release's version.</summary>
    [JsonPropertyName("previousVersion")]
    public string? PreviousVersion { get; set; }

    /// <summary>The previous release's channel (<c>release</c>/<c>test</c>/<c>dev</c>). Defaults to <c>release</c> on the wire.</summary>
    [JsonPropertyName("previousChannel")]
    public string? PreviousChannel { get; set; }

    /// <summary>Files in the current package and not in the previous one.</summary>
    [JsonPropertyName("addedCount")]
    public int AddedCount { get; set; }

    /// <summary>Files in the previous package and not in this one.</summary>
    [JsonPropertyName("removedCount")]
    public int RemovedCount { get; set; }

    /// <summary>Files present in both whose hash differs.</summary>
    [JsonPropertyName("changedCount")]
    public int ChangedCount { get; set; }

    /// <summary>Files present in both with the same hash.</summary>
    [JsonPropertyName("unchanged")]
    public int Unchanged { get; set; }

    /// <summary>True when the lists below are a capped sample rather than every file.</summary>
    [JsonPropertyName("truncated")]
    public bool Truncated { get; set; }

    /// <summary>Added files (sample).</summary>
    [JsonPropertyName("added")]
    public List<PackageDiffEntry> Added { get; set; } = new();

    /// <summary>Removed files (sample).</summary>
    [JsonPropertyName("removed")]
    public List<PackageDiffEntry> Removed { get; set; } = new();

    /// <summary>Changed files (sample).</summary>
    [JsonPropertyName("changed")]
    public List<PackageDiffEntry> Changed { get; set; } = new();
}

/// <summary>One file-level change in a <see cref="PackageDiff"/>.</summary>
/// <remarks><see cref="OldSize"/> is null for an added file; <see cref="NewSize"/> is null for a removed one.</remarks>
public class PackageDiffEntry
{
    /// <summary>The file's relative path inside the package.</summary>
    [JsonPropertyName("path")]
    public string? Path { get; set; }

    /// <summary>The size in the previous package; null when the file was added.</summary>
    [JsonPropertyName("oldSize")]
    public long? OldSize { get; set; }

    /// <summary>The size in the current package; null when the file was removed.</summary>
    [JsonPropertyName("newSize")]
    public long? NewSize { get; set; }
}

/// <summary>
/// A prepared, displayable group of <see cref="PackageDiff"/> entries: what the portal renders,
/// progressively disclosed. A record, so sections compare by value.
/// </summary>
public sealed record PackageDiffSection(
    string Header,
    IReadOnlyList<string> Lines,
    bool ExpandedByDefault,
    string? TruncatedNote);

/// <summary>
/// Pure formatting for <see cref="PackageDiff"/> — what the portal shows for a package's changes.
/// </summary>
/// <remarks>
/// Language-neutral so it unit-tests without the portal's <c>Loc.S(...)</c> wiring. The caller
/// resolves keys through its own loc table.
/// </remarks>
public static class PackageDiffText
{
    /// <summary>At or below this many entries a section opens expanded; above it, collapsed.</summary>
    public const int ExpandedUpTo = 10;

    /// <summary>
    /// Only these two states carry counts and file lists; every other state maps to one message.
    /// </summary>
    private const string Ok = "ok";
    private const string Incomplete = "incomplete";

    /// <summary>What the diff is measured against — null when there is no previous version to name.</summary>
    public static string? ComparedWith(PackageDiff? diff, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        var version = diff?.PreviousVersion;
        // Null and empty are both treated as no previous version, so no "compared with" line is
        // shown.
        if (string.IsNullOrEmpty(version))
        {
            return null;
        }

        // A missing channel is shown as no data rather than guessed.
        return string.Format(CultureInfo.CurrentCulture, loc("PackageDiff_ComparedWithFmt"),
            version,
            string.IsNullOrEmpty(diff!.PreviousChannel) ? loc("AdminQueue_NoData") : UpdateChannels.ToDisplay(diff.PreviousChannel));
    }

    /// <summary>One line of counts, or one word saying why there are none.</summary>
    public static string Summary(PackageDiff? diff, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // A null diff or unknown state falls to NoData; matching is exact and case-sensitive.
        return diff?.State switch
        {
            Ok => Counts(diff, loc),
            Incomplete => Counts(diff, loc) + " · " + loc("PackageDiff_Incomplete"),
            "no-previous" => loc("PackageDiff_NoPrevious"),
            "previous-not-checked" => loc("PackageDiff_PreviousNotChecked"),
            "current-not-checked" => loc("PackageDiff_CurrentNotChecked"),
            "distribution-type-changed" => loc("PackageDiff_DistributionTypeChanged"),
            _ => loc("PackageDiff_NoData"),
        };
    }

    /// <summary>The added/removed/changed lists, each as its own section.</summary>
    /// <remarks>
    /// Nothing is shown for a <c>state</c> the API did not produce a file list for.
    /// </remarks>
    public static IReadOnlyList<PackageDiffSection> Sections(PackageDiff? diff, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        // This also guards every dereference of diff below, because a null diff has no State.
        if (diff?.State is not (Ok or Incomplete))
        {
            return Array.Empty<PackageDiffSection>();
        }

        var sections = new List<PackageDiffSection>();
        Add(sections, "PackageDiff_AddedFmt", diff.AddedCount, diff.Added,
            e => "+ " + e.Path + " (" + Size(e.NewSize, loc) + ")", loc);
        Add(sections, "PackageDiff_RemovedFmt", diff.RemovedCount, diff.Removed,
            e => "− " + e.Path + " (" + Size(e.OldSize, loc) + ")", loc);
        Add(sections, "PackageDiff_ChangedFmt", diff.ChangedCount, diff.Changed,
            e => "~ " + e.Path + " (" + Size(e.OldSize, loc) + " → " + Size(e.NewSize, loc) + ")", loc);
        return sections;
    }

    /// <summary>A per-file size, formatted with <c>ReleaseFileInfo.FormatSize</c>.</summary>
    public static string Size(long? bytes, Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(loc);

        return bytes is not { } b
            ? loc("AdminQueue_NoData")
            : ReleaseFileInfo.FormatSize(b);
    }

    private static string Counts(PackageDiff diff, Func<string, string> loc)
        => string.Format(CultureInfo.CurrentCulture, loc("PackageDiff_SummaryFmt"),
            diff.AddedCount, diff.RemovedCount, diff.ChangedCount, diff.Unchanged);

    private static void Add(List<PackageDiffSection> sections, string headerKey, int count,
        List<PackageDiffEntry> entries, Func<PackageDiffEntry, string> line, Func<string, string> loc)
    {
        // The count is the authoritative number; what is in `entries` is what we were sent. A
        // disagreement means the list is a sample, and the portal has to say so rather than let a
        // direction look exhaustive.
        var total = Math.Max(count, entries.Count);
        // After the Max, total is 0 only when both are 0, so an empty direction adds no section.
        if (total == 0 && entries.Count == 0)
        {
            return;
        }

        // Example: count 250 and 10 entries gives total 250 and the note "10 of 250"; count 3 with
        // 5 entries gives total 5 and no note.
        var truncated = entries.Count < total
            ? string.Format(CultureInfo.CurrentCulture, loc("PackageDiff_TruncatedFmt"), entries.Count, total)
            : null;

        // Sections come in the fixed order added, removed, changed, and an empty direction is
        // simply absent rather than shown with zero.
        sections.Add(new PackageDiffSection(
            Header: string.Format(CultureInfo.CurrentCulture, loc(headerKey), total),
            Lines: entries.Select(line).ToList(),
            ExpandedByDefault: total <= ExpandedUpTo,
            TruncatedNote: truncated));
    }
}
