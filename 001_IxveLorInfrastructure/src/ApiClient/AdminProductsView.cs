using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Pure formatting for the admin Products list cells.</summary>
public static class ProductListText
{
    /// <summary>
    /// The version cell: the current version; while a newer version is pending, <c>current · Pending vX</c>; by itself the pending version;
    /// em dash (—) when neither. <paramref name="loc"/> resolves the localization keys.
    /// </summary>
    public static string Version(string? current, string? pending, Func<string, string> loc)
    {
        // Only loc is checked; null, empty or whitespace versions are valid input and count as
        // absent.
        ArgumentNullException.ThrowIfNull(loc);
        var hasCurrent = !string.IsNullOrWhiteSpace(current);
        // With no pending version, the current version is shown on its own, or the em dash when
        // that is missing too.
        if (string.IsNullOrWhiteSpace(pending))
            return hasCurrent ? current! : "—";

        // Only built when there is a pending version, so the format key is never looked up
        // otherwise.
        var pendingText = string.Format(System.Globalization.CultureInfo.CurrentCulture, loc("AdminProducts_PendingVersionFmt"), pending);
        return hasCurrent ? $"{current} · {pendingText}" : pendingText;
    }

    /// <summary>"{avg:0.0} ({count})" with the average and review count, or em dash (—) when there are no reviews.</summary>
    public static string Rating(decimal average, int reviewCount) =>
        reviewCount > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.0} ({1})", average, reviewCount)
            : "—";
}

/// <summary>Maps the filter ComboBox <c>Tag</c> (a release status code or null for All) to the API's <c>releaseStatus</c> value — null when not a known code (unknown tags degrade to "All").</summary>
public static class ReleaseStatusFilter
{
    /// <summary>
    /// Returns the tag itself when it is a known code, otherwise null.
    /// </summary>
    public static string? FromTag(object? tag)
    {
        // Non-string tags, including null for "All", fall through to null.
        var v = tag as string;
        // Contains on the array compares case-sensitively, so "draft" is treated as unknown and
        // maps to All.
        return v is not null && Codes.Contains(v) ? v : null;
    }

    /// <summary>
    /// Lists the codes that FromTag passes through unchanged.
    /// </summary>
    public static IReadOnlyCollection<string> Codes { get; } =
        new[] { "Draft", "PendingReview", "Published", "Rejected", "Withdrawn" };
}
