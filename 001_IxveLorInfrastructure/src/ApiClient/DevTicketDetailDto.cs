/*
 * Carries one ticket as System.Text.Json reads it. It includes the list fields inherited from
 * DevTicketListDto plus description, related product, internal notes, resolve and close times and
 * the message thread. Each DevTicketMsgDto maps one message and derives its display values from
 * AuthorType. A view can therefore bind the author label, bubble color key, alignment and internal
 * badge straight from the message.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxveLor.Infrastructure.ApiClient;

public class DevTicketDetailDto : DevTicketListDto
{
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("relatedProductId")]
    public Guid? RelatedProductId { get; set; }

    [JsonPropertyName("relatedProductName")]
    public string? RelatedProductName { get; set; }

    [JsonPropertyName("internalNotes")]
    public string? InternalNotes { get; set; }

    /// <summary>
    /// Starts as an empty list, so a response that omits messages leaves an empty thread instead of
    /// null.
    /// </summary>
    [JsonPropertyName("messages")]
    public List<DevTicketMsgDto> Messages { get; set; } = new();

    [JsonPropertyName("resolvedAt")]
    public DateTime? ResolvedAt { get; set; }

    [JsonPropertyName("closedAt")]
    public DateTime? ClosedAt { get; set; }
}

public class DevTicketMsgDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("authorType")]
    public string AuthorType { get; set; } = string.Empty;

    [JsonPropertyName("authorName")]
    public string? AuthorName { get; set; }

    [JsonPropertyName("isInternal")]
    public bool IsInternal { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("attachments")]
    public List<string> Attachments { get; set; } = new();

    /// <summary>
    /// Day-first date with 24-hour time, zero-padded; the ':' is replaced by the current culture's
    /// time separator.
    /// </summary>
    public string CreatedAtFormatted => CreatedAt.ToString("dd.MM.yyyy HH:mm");

    /// <summary>Developer messages aligned right.</summary>
    public bool IsFromDeveloper => AuthorType == "Developer";

    /// <summary>System-generated entry.</summary>
    public bool IsFromSystem => AuthorType == "System";

    /// <summary>
    /// AuthorType is matched exactly and case-sensitively. For User, Admin, Developer and unknown
    /// types AuthorName wins, and the localized entry is used only when it is null. System always
    /// shows its localized entry and ignores AuthorName.
    /// </summary>
    public string AuthorDisplay => AuthorType switch
    {
        "User"      => AuthorName ?? IxveLor.Infrastructure.Localization.LocalizationService.Instance["Role_User"],
        "Admin"     => AuthorName ?? IxveLor.Infrastructure.Localization.LocalizationService.Instance["Role_Admin"],
        "Developer" => AuthorName ?? IxveLor.Infrastructure.Localization.LocalizationService.Instance["DevTicket_AuthorYou"],
        "System"    => IxveLor.Infrastructure.Localization.LocalizationService.Instance["DevTicket_AuthorSystem"],
        _           => AuthorName ?? IxveLor.Infrastructure.Localization.LocalizationService.Instance["DevTicket_AuthorUnknown"]
    };

    /// <summary>
    /// Returns theme resource key names, not colors; System and any unlisted type both get Surface.
    /// </summary>
    public string BubbleColor => AuthorType switch
    {
        "User"      => "InfoBg",
        "Admin"     => "SuccessBg",
        "Developer" => "PurpleBg",
        "System"    => "Surface",
        _           => "Surface"
    };

    /// <summary>
    /// Only Developer messages go right; System and unknown types stay on the left with user and
    /// admin messages.
    /// </summary>
    public string BubbleAlignment => IsFromDeveloper ? "Right" : "Left";

    public string InternalBadge => IsInternal
        ? IxveLor.Infrastructure.Localization.LocalizationService.Instance["DevTicket_InternalBadge"]
        : "";
}
