namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// One row of the developer dashboard's "Needs attention" list: a severity,
/// a glyph, a title, an optional detail line and at most one action, which
/// may deep-link to a settings page.
/// </summary>
public class DevDashboardAttentionItem
{
    /// <summary>Severity values for <see cref="Kind"/>.</summary>
    public const string ErrorKind = "Error";
    /// <summary>
    /// Kind is a plain string, so only these three values carry a known meaning.
    /// </summary>
    public const string WarnKind = "Warn";
    public const string InfoKind = "Info";

    /// <summary>Settings pages an attention item may deep-link to.</summary>
    public const string ReleasesTarget = "Releases";
    /// <summary>
    /// Target holds one of these page names, or null when the row does not deep-link.
    /// </summary>
    public const string ProfileTarget = "Profile";
    public const string ReviewsTarget = "Reviews";

    /// <summary>Severity — one of the *Kind constants.</summary>
    public string Kind { get; init; } = ErrorKind;

    /// <summary>Glyph shown for the severity.</summary>
    public string Icon { get; init; } = "⚠";

    /// <summary>Short item label.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>One-line detail; empty if the cause needs no further words.</summary>
    public string Details { get; init; } = string.Empty;

    /// <summary>Action text (empty → the row has no action).</summary>
    public string ActionText { get; init; } = string.Empty;

    /// <summary>
    /// <c>true</c> marks the row's single action as the primary one. Ignored when
    /// ActionText is empty.
    /// </summary>
    public bool ActionPrimary { get; init; }

    /// <summary>Identifier the row's action refers to.</summary>
    public string? ActionId { get; init; } = string.Empty;

    /// <summary>One of ReleasesTarget / ProfileTarget / ReviewsTarget.</summary>
    public string? Target { get; init; }
}
