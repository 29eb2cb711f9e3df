/*
 * Maps one ticket row of a list response via System.Text.Json and adds read-only display helpers
 * derived from the raw strings. Status, Category and IsEscalated become either localized labels
 * looked up in LocalizationService.Instance or theme resource key names. Each switch compares
 * exactly against literal values and falls back to the raw string or a default key for anything
 * unlisted. DevTicketDetailDto extends this class, so the same helpers serve the detail view.
 */
using System;
using System.Text.Json.Serialization;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.ApiClient;

public class DevTicketListDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("ticketNumber")]
    public string TicketNumber { get; set; } = string.Empty;

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("priority")]
    public string Priority { get; set; } = string.Empty;

    /// <summary>
    /// StatusText, StatusColorKey, StatusTextColorKey and IsClosed all match this raw string
    /// against the same literal names. A status value outside that set therefore falls to each
    /// helper's default: the raw text, or the BadgeDefault keys.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("productName")]
    public string? ProductName { get; set; }

    [JsonPropertyName("createdByUserEmail")]
    public string? CreatedByUserEmail { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("lastResponseAt")]
    public DateTime? LastResponseAt { get; set; }

    [JsonPropertyName("messageCount")]
    public int MessageCount { get; set; }

    [JsonPropertyName("isEscalated")]
    public bool IsEscalated { get; set; }

    // ---- Display Helpers ----

    public string StatusText => Status switch
    {
        "Open"            => LocalizationService.Instance["Support_StatusOpen"],
        "InProgress"      => LocalizationService.Instance["Support_StatusInProgress"],
        "WaitingResponse" => LocalizationService.Instance["Support_StatusWaitingResponse"],
        "Resolved"        => LocalizationService.Instance["Status_Resolved"],
        "Closed"          => LocalizationService.Instance["Support_StatusClosed"],
        _ => Status
    };

    /// <summary>
    /// Pairs with StatusTextColorKey status by status; Closed and any unknown value share the
    /// BadgeDefault background and foreground.
    /// </summary>
    public string StatusColorKey => Status switch
    {
        "Open"            => "InfoBg",
        "InProgress"      => "WarningBg",
        "WaitingResponse" => "PurpleBg",
        "Resolved"        => "SuccessBg",
        "Closed"          => "BadgeDefaultBg",
        _ => "BadgeDefaultBg"
    };

    public string StatusTextColorKey => Status switch
    {
        "Open"            => "InfoText",
        "InProgress"      => "WarningText",
        "WaitingResponse" => "PurpleText",
        "Resolved"        => "SuccessText",
        "Closed"          => "BadgeDefaultFg",
        _ => "BadgeDefaultFg"
    };

    /// <summary>
    /// An unlisted category shows its raw server string rather than a blank label.
    /// </summary>
    public string CategoryText => Category switch
    {
        "General"        => LocalizationService.Instance["Support_CategoryGeneral"],
        "Technical"      => LocalizationService.Instance["Support_CategoryTechnical"],
        "Billing"        => LocalizationService.Instance["Support_CategoryBilling"],
        "AccountIssue"   => LocalizationService.Instance["Support_CategoryAccount"],
        "ProductQuestion" => LocalizationService.Instance["Support_CategoryProduct"],
        "BugReport"      => LocalizationService.Instance["Support_CategoryBug"],
        "FeatureRequest" => LocalizationService.Instance["Support_CategoryFeature"],
        _ => Category
    };

    public string EscalationBadge => IsEscalated
        ? LocalizationService.Instance["Support_EscalatedLabel"]
        : "";

    public string CreatedAtFormatted => CreatedAt.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// A ticket with no response yet has a null LastResponseAt and shows an em dash instead of an
    /// empty cell.
    /// </summary>
    public string LastResponseFormatted => LastResponseAt?.ToString("dd.MM.yyyy HH:mm") ?? "—";
    /// <summary>
    /// Only the exact Closed status counts; a Resolved ticket is not closed here.
    /// </summary>
    public bool IsClosed => Status == "Closed";
}
