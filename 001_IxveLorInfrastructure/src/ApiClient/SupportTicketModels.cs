using System;
using System.Collections.Generic;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// Filter of the user's ticket list; unset fields are not sent.
/// </summary>
public class UserTicketFilterDto
{
    public bool OpenOnly { get; set; }
    public string? Status { get; set; }
    /// <summary>"Platform" or "Developer": who the ticket is addressed to.</summary>
    public string? Target { get; set; }
    public string? Category { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// One ticket of the user's list, with the display helpers the list and the dialog bind to.
/// </summary>
public class UserTicketListDto
{
    public Guid Id { get; set; }
    public string TicketNumber { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string? RelatedProductName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastResponseAt { get; set; }
    public int MessageCount { get; set; }

    public string StatusText => Status switch
    {
        "Open"            => LocalizationService.Instance["Support_StatusOpen"],
        "InProgress"      => LocalizationService.Instance["Support_StatusInProgress"],
        "WaitingResponse" => LocalizationService.Instance["Support_StatusWaitingResponse"],
        "Resolved"        => LocalizationService.Instance["Status_Resolved"],
        "Closed"          => LocalizationService.Instance["Support_StatusClosed"],
        _ => Status
    };

    /// <summary>Badge tone of the status; the view maps it to its colours.</summary>
    public string StatusTone => Status switch
    {
        "Open"            => "Info",
        "InProgress"      => "Warning",
        "WaitingResponse" => "Warning",
        "Resolved"        => "Success",
        _ => "Muted"
    };

    public string CategoryText => Category switch
    {
        "General"         => LocalizationService.Instance["Support_CategoryGeneral"],
        "Technical"       => LocalizationService.Instance["Support_CategoryTechnical"],
        "Billing"         => LocalizationService.Instance["Support_CategoryBilling"],
        "AccountIssue"    => LocalizationService.Instance["Support_CategoryAccount"],
        "ProductQuestion" => LocalizationService.Instance["Support_CategoryProduct"],
        "BugReport"       => LocalizationService.Instance["Support_CategoryBug"],
        "FeatureRequest"  => LocalizationService.Instance["Support_CategoryFeature"],
        _ => Category
    };

    public string TargetText => Target switch
    {
        "Developer" => LocalizationService.Instance["Support_TargetDeveloper"],
        "Platform"  => LocalizationService.Instance["Support_TargetPlatform"],
        _ => Target
    };

    public string TargetBadgeTone => Target == "Developer" ? "Info" : "Muted";

    public string CreatedAtFormatted => CreatedAt.ToString("dd.MM.yyyy HH:mm");

    public bool IsClosed => Status == "Closed";
}

/// <summary>
/// A ticket with its description and conversation.
/// </summary>
public class UserTicketDetailDto : UserTicketListDto
{
    public string Description { get; set; } = string.Empty;
    public Guid? RelatedProductId { get; set; }
    public List<UserTicketMsgDto> Messages { get; set; } = new();
    public DateTime? ClosedAt { get; set; }
}

/// <summary>
/// One message of a ticket conversation.
/// </summary>
public class UserTicketMsgDto
{
    public Guid Id { get; set; }
    public string Content { get; set; } = string.Empty;
    /// <summary>"User", "Admin", "Developer" or "System".</summary>
    public string AuthorType { get; set; } = string.Empty;
    public string? AuthorName { get; set; }
    public DateTime CreatedAt { get; set; }

    public string CreatedAtFormatted => CreatedAt.ToString("dd.MM.yyyy HH:mm");

    /// <summary>The user's own messages sit on the right.</summary>
    public bool IsFromUser => AuthorType == "User";

    public bool IsFromSystem => AuthorType == "System";

    public string AuthorDisplay => AuthorType switch
    {
        "User"      => AuthorName ?? LocalizationService.Instance["Role_User"],
        "Admin"     => AuthorName ?? LocalizationService.Instance["Role_Admin"],
        "Developer" => AuthorName ?? LocalizationService.Instance["Role_Developer"],
        "System"    => LocalizationService.Instance["DevTicket_AuthorSystem"],
        _           => AuthorName ?? LocalizationService.Instance["DevTicket_AuthorUnknown"]
    };

    /// <summary>Resource key of the author's role glyph.</summary>
    public string AuthorIconKey => AuthorType switch
    {
        "Admin"     => "Icon_Admin",
        "Developer" => "Icon_Developer",
        _           => "Icon_User"
    };

    /// <summary>Resource key of the bubble background.</summary>
    public string BubbleColor => AuthorType switch
    {
        "User"      => "InfoBg",
        "Admin"     => "SuccessBg",
        "Developer" => "PurpleBg",
        _           => "Surface"
    };
}

/// <summary>
/// A new ticket; <see cref="ReportId"/> links the last diagnostics report sent from this machine.
/// </summary>
public class CreateSupportTicketRequestDto
{
    public string Subject { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = "General";
    public Guid? RelatedProductId { get; set; }
    public Guid? ReportId { get; set; }
}

public class UserReplyRequestDto
{
    public string Content { get; set; } = string.Empty;
}
