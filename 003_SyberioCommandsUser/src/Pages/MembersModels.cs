/*
 * Turns server DTOs for the Team panel into view models whose labels are already localized and
 * whose Visibility flags are fixed at construction. The row view models for members, sent
 * invitations and incoming invitations, and the seat card, compute everything in their
 * constructors and expose only getters, so new data means building a new instance. Role and status
 * codes become localization keys through switch expressions, and an unknown code falls back to the
 * raw code or, for the incoming kind, an empty label. The file also holds the switch-account
 * response shape and a support-ticket dialog that loads a ticket, draws the thread as bubbles and
 * reloads it after a successful reply or close.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace Syberio.Commands.User.Pages;

// -----------------------------------------------------------------------------
// Вью-модели панели «Команда»: представления DTO с уже локализованными
// подписями и флагами видимости.
// -----------------------------------------------------------------------------

/// <summary>
/// Вью-модель участника аккаунта: одна строка списка. Все производные поля
/// (инициалы, отображаемая роль, видимость элементов) считаются из
/// данных DTO.
/// </summary>
public class MemberViewModel
{
    /// <summary>
    /// Each access reads the shared instance, so labels are resolved in the language active at
    /// construction and are stored as plain strings afterwards.
    /// </summary>
    private static LocalizationService Loc => LocalizationService.Instance;

    public Guid UserId { get; }
    public string DisplayName { get; }
    /// <summary>Email участника — одна строка идентичности вместе с именем.</summary>
    public string Email { get; }
    public string Initials { get; }
    public string RoleText { get; }
    public Visibility IsCurrentUserVisibility { get; }
    public Visibility ActionsVisibility { get; }
    /// <summary>
    /// Видна ли иконка смены роли: только для строки другого участника
    /// (не текущего пользователя) и лишь когда есть хотя бы одна допустимая
    /// роль (список AssignableRoles).
    /// </summary>
    public Visibility CanChangeRoleVisibility { get; }
    public bool ActionsEnabled { get; }
    /// <summary>
    /// Занятость лицензионных мест участника; null — строка скрыта.
    /// </summary>
    public string? SeatsText { get; }
    public Visibility SeatsVisibility { get; }
    /// <summary>
    /// Дата/время последнего входа участника; null — строка скрыта.
    /// </summary>
    public string? LastLoginText { get; }
    public Visibility LastLoginVisibility { get; }

    /// <summary>
    /// seatsText and lastLoginText arrive already formatted from the caller, and null collapses the
    /// matching row; actionsEnabled is stored as given and affects no Visibility.
    /// </summary>
    public MemberViewModel(
        AccountMemberResponse member,
        bool actionsEnabled = true,
        string? seatsText = null,
        string? lastLoginText = null)
    {
        UserId = member.UserId;
        LastLoginText = lastLoginText;
        LastLoginVisibility = lastLoginText == null ? Visibility.Collapsed : Visibility.Visible;
        SeatsText = seatsText;
        SeatsVisibility = seatsText == null ? Visibility.Collapsed : Visibility.Visible;
        ActionsEnabled = actionsEnabled;
        // AssignableRoles is read without a null check, so the DTO must carry a list, possibly
        // empty.
        CanChangeRoleVisibility = !member.IsCurrentUser && member.AssignableRoles.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        DisplayName = member.DisplayName;
        Email = member.Email;
        // Initials come from the display name and fall back to the email only when the name is
        // blank.
        Initials = GetInitials(member.DisplayName, member.Email);
        RoleText = GetRoleText(member.Role);
        IsCurrentUserVisibility = member.IsCurrentUser ? Visibility.Visible : Visibility.Collapsed;
        // Кнопка удаления скрыта в строке самого пользователя.
        ActionsVisibility = member.CanRemove && !member.IsCurrentUser
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>Инициалы для аватара: имя+фамилия, имя или первая буква email.</summary>
    private static string GetInitials(string displayName, string email)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            // RemoveEmptyEntries drops repeated spaces, so "  Anna   Petrova " gives
            // ["Anna","Petrova"] and "AP"; only the first two words count, so "Anna Maria Petrova"
            // gives "AM".
            string[] parts = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                return $"{parts[0][0]}{parts[1][0]}".ToUpper();
            }
            // A name that is not blank always leaves at least one part after splitting on spaces,
            // so in practice the email branch runs only for a blank name.
            if (parts.Length == 1)
            {
                return parts[0][0].ToString().ToUpper();
            }
        }
        if (!string.IsNullOrWhiteSpace(email))
        {
            // Takes the text before the first '@', so a local part starting with 'k' gives "K"; an
            // email that starts with '@' has an empty local part and yields "U".
            string local = email.Split('@')[0];
            return (local.Length >= 1 ? local[0].ToString() : "U").ToUpper();
        }
        return "U";
    }

    /// <summary>
    /// Case-sensitive mapping of the account role codes Owner, Admin and Member; any other code is
    /// shown as it came from the server.
    /// </summary>
    private static string GetRoleText(string role)
    {
        return role switch
        {
            "Owner" => Loc["Role_AccountOwner"],
            "Admin" => Loc["Role_Admin"],
            "Member" => Loc["Role_AccountMember"],
            _ => role
        };
    }
}

/// <summary>
/// Вью-модель приглашения: одна строка списка. Кнопка отмены
/// (<see cref="CanCancelVisibility"/>) видна, если сервер разрешает
/// отмену (CanCancel) для этой записи.
/// </summary>
public class InvitationViewModel
{
    private static LocalizationService Loc => LocalizationService.Instance;

    public Guid InvitationId { get; }
    public string Email { get; }
    public string RoleText { get; }
    public string StatusText { get; }
    public string ExpiresText { get; }
    public string SentText { get; }
    public string Status { get; }
    public bool IsExpired { get; }
    public Visibility CanCancelVisibility { get; }

    public InvitationViewModel(InvitationResponse invitation)
    {
        InvitationId = invitation.InvitationId;
        Email = invitation.Email;
        RoleText = GetRoleText(invitation.Role);
        StatusText = GetStatusText(invitation.Status);
        // Status keeps the raw server code next to the localized StatusText, and IsExpired comes
        // from its own DTO flag rather than from Status.
        Status = invitation.Status;
        IsExpired = invitation.IsExpired;
        // An expired invitation shows the localized expired label in place of a date; otherwise
        // the expiry gets date and time, while SentText below gets the creation date only.
        ExpiresText = invitation.IsExpired
            ? Loc["Status_Expired"]
            : SubscriptionDates.MoscowDateTime(invitation.ExpiresAt);
        SentText = SubscriptionDates.MoscowDate(invitation.CreatedAt);
        CanCancelVisibility = invitation.CanCancel ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Separate copy of MemberViewModel's account-role mapping, so a new role code has to be added
    /// here, there, and in the account branch of IncomingInvitationViewModel.
    /// </summary>
    private static string GetRoleText(string role)
    {
        return role switch
        {
            "Owner" => Loc["Role_AccountOwner"],
            "Admin" => Loc["Role_Admin"],
            "Member" => Loc["Role_AccountMember"],
            _ => role
        };
    }

    /// <summary>
    /// Unknown status codes pass through unchanged; "Expired" uses the same key as the expired
    /// ExpiresText label.
    /// </summary>
    private static string GetStatusText(string status)
    {
        return status switch
        {
            "Pending" => Loc["Status_InvitePending"],
            "Accepted" => Loc["Status_InviteAccepted"],
            "Cancelled" => Loc["Status_InviteCancelled"],
            "Expired" => Loc["Status_Expired"],
            _ => status
        };
    }
}

/// <summary>
/// Карточка лицензионных мест в «Команде»: продукт, занятость,
/// свободные места и держатели мест.
/// </summary>
public sealed class SeatCardView
{
    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>
    /// card.Free is taken as given and not recomputed from Total and Assigned; with Total 5,
    /// Assigned 2 and Free 3 the badge formats 2 and 5, the small text formats 3, and the assign
    /// button is visible.
    /// </summary>
    public SeatCardView(TeamPicture.SeatCard card, bool actionsEnabled)
    {
        LicenseId = card.LicenseId;
        ProductName = card.ProductName;
        Total = card.Total;
        Assigned = card.Assigned;
        Chips = card.Holders;
        // The format receives Assigned as {0} and Total as {1}, so every translation of the key
        // must keep that order.
        CountText = string.Format(Loc["Team_SeatsCountFmt"], card.Assigned, card.Total);
        FreeText = string.Format(Loc["Team_SeatsFreeFmt"], card.Free);
        AssignVisibility = card.Free > 0 ? Visibility.Visible : Visibility.Collapsed;
        // AssignEnabled is independent of AssignVisibility: with actions off the button can be
        // visible yet disabled.
        AssignEnabled = actionsEnabled;
    }

    public Guid LicenseId { get; }
    public string ProductName { get; }
    public int Total { get; }
    public int Assigned { get; }
    public IReadOnlyList<string> Chips { get; }
    /// <summary>Занятость «2 / 5» — бейдж на карточке.</summary>
    public string CountText { get; }
    /// <summary>Свободно «3 свободно» — мелкий текст.</summary>
    public string FreeText { get; }
    /// <summary>Кнопка «Выделить место» — только когда есть свободное место.</summary>
    public Visibility AssignVisibility { get; }
    /// <summary>Все места заняты.</summary>
    public bool IsFull => Total > 0 && Assigned >= Total;
    public bool AssignEnabled { get; }
}

/// <summary>Вью-модель входящего приглашения — «Вас приглашают».</summary>
public class IncomingInvitationViewModel
{
    private static LocalizationService Loc => LocalizationService.Instance;

    public Guid InvitationId { get; }
    public string TargetName { get; }
    public string RoleText { get; }
    public string InvitedByText { get; }
    public string ExpiresText { get; }
    public string KindText { get; }

    /// <summary>
    /// Like the other row view models, all labels are built once here from the DTO.
    /// </summary>
    public IncomingInvitationViewModel(IncomingInvitationResponse invitation)
    {
        InvitationId = invitation.InvitationId;
        TargetName = invitation.TargetName;
        KindText = GetKindText(invitation.Type);
        RoleText = GetRoleText(invitation.Type, invitation.Role);
        // A missing inviter name is shown as "?" rather than leaving the placeholder empty.
        InvitedByText = string.Format(Loc["Team_IncomingFrom"], invitation.InvitedByName ?? "?");
        ExpiresText = string.Format(
            Loc["Invitation_ExpiresAt"],
            SubscriptionDates.MoscowDateTime(invitation.ExpiresAt));
    }

    /// <summary>
    /// Only "StudioMember" and "AccountMember" get a kind label; any other type yields an empty
    /// string.
    /// </summary>
    private static string GetKindText(string type)
    {
        return type switch
        {
            "StudioMember" => Loc["Team_IncomingKindStudio"],
            "AccountMember" => Loc["Team_IncomingKindAccount"],
            // Неизвестный тип — без подписи.
            _ => string.Empty
        };
    }

    /// <summary>
    /// The invitation type picks the role vocabulary: under "StudioMember", Admin maps to
    /// Role_StudioAdmin, while under "AccountMember" or any unknown type it maps to Role_Admin;
    /// Finance and Developer exist only in the studio set.
    /// </summary>
    private static string GetRoleText(string type, string role)
    {
        if (type == "StudioMember")
        {
            return role switch
            {
                "Owner" => Loc["Role_StudioOwner"],
                "Admin" => Loc["Role_StudioAdmin"],
                "Finance" => Loc["Role_StudioFinance"],
                "Developer" => Loc["Role_StudioDeveloper"],
                _ => role
            };
        }
        return role switch
        {
            "Owner" => Loc["Role_AccountOwner"],
            "Admin" => Loc["Role_Admin"],
            "Member" => Loc["Role_AccountMember"],
            _ => role
        };
    }
}

/// <summary>
/// Ответ сервера на переключение аккаунта: токен доступа, срок его
/// действия и данные аккаунта.
/// </summary>
public class SwitchAccountApiResponse
{
    /// <summary>
    /// The parameterless constructor with settable properties lets the object be created empty and
    /// filled property by property; AccessToken starts as an empty string and Account may stay
    /// null.
    /// </summary>
    public SwitchAccountApiResponse() { }

    public string AccessToken { get; set; } = string.Empty;
    public int ExpiresIn { get; set; }
    public UserAccountInfo? Account { get; set; }
}

/// <summary>
/// Диалог полного треда обращения: загружает тред, показывает переписку,
/// позволяет ответить и закрыть обращение.
/// </summary>
public partial class TicketConversationDialog : Window
{
    private static LocalizationService Loc => LocalizationService.Instance;

    private readonly Guid _ticketId;
    /// <summary>
    /// _client is resolved on each load and stays null if the service is unavailable, in which case
    /// both button handlers return without any message; _ticket is replaced on every successful
    /// load.
    /// </summary>
    private SupportTicketApiClient? _client;
    private UserTicketDetailDto? _ticket;

    public TicketConversationDialog(Guid ticketId)
    {
        _ticketId = ticketId;
        InitializeComponent();
        // Loading waits for Loaded so the named elements from InitializeComponent exist;
        // exceptions are caught inside LoadTicketAsync.
        Loaded += async (_, _) => await LoadTicketAsync();
    }

    /// <summary>
    /// Enter закрывает окно, если фокус не в поле ответа.
    /// </summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Marking the key handled stops Enter from reaching other handlers once the window is
        // closing.
        if (e.Key == System.Windows.Input.Key.Enter && !TxtReply.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            Close();
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Used both on open and after a reply or close; any failure writes its message into
    /// LoadingText and leaves the previously rendered thread untouched.
    /// </summary>
    private async System.Threading.Tasks.Task LoadTicketAsync()
    {
        try
        {
            LoadingText.Visibility = Visibility.Visible;

            _client = AppBootstrapper.TryGetService<SupportTicketApiClient>();
            if (_client is null)
            {
                LoadingText.Text = Loc["Error_ServerConnectionFailed"];
                return;
            }

            var result = await _client.GetSupportTicketByIdAsync(_ticketId);

            if (!result.IsSuccess || result.Data is null)
            {
                // Server error text takes priority; the not-found text is used only when none is
                // given, including a success that carries no data.
                LoadingText.Text = result.ErrorMessage ?? Loc["Error_TicketNotFound"];
                return;
            }

            // Header, thread and reply panel are drawn from the new _ticket in this order; each
            // renderer returns early while _ticket is null.
            _ticket = result.Data;
            RenderTicketHeader();
            RenderMessages();
            UpdateReplyPanelVisibility();
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            LoadingText.Text = string.Format(Loc["Error_GenericWithMessage"], ex.Message);
        }
    }

    private void RenderTicketHeader()
    {
        if (_ticket is null) return;

        TicketNumberText.Text = _ticket.TicketNumber;
        SubjectText.Text = _ticket.Subject;

        StatusText.Text = _ticket.StatusText;
        StatusBadge.Tag = _ticket.StatusTone;
        StatusText.Tag = _ticket.StatusTone;

        TargetText.Text = _ticket.TargetText;
        TargetBadge.Tag = _ticket.TargetBadgeTone;
        TargetText.Tag = _ticket.TargetBadgeTone;

        CategoryText.Text = _ticket.CategoryText;

        // ProductText becomes visible only when a product name is present.
        if (!string.IsNullOrEmpty(_ticket.RelatedProductName))
        {
            ProductText.Text = _ticket.RelatedProductName;
            ProductText.Visibility = Visibility.Visible;
        }

        Title = $"{_ticket.TicketNumber} — {_ticket.Subject}";
    }

    private void RenderMessages()
    {
        if (_ticket is null) return;

        // Clearing first makes a reload rebuild the whole thread instead of appending duplicates.
        MessagesPanel.Children.Clear();

        // The ticket's own description is shown as the first bubble, authored as the user with the
        // ticket's creation time, followed by the server messages in the order received.
        AddMessageBubble(new UserTicketMsgDto
        {
            AuthorType = "User",
            AuthorName = Loc["Common_You"],
            Content = _ticket.Description,
            CreatedAt = _ticket.CreatedAt
        });

        foreach (var msg in _ticket.Messages)
        {
            AddMessageBubble(msg);
        }

        // Scrolls to the end so the newest message is in view after every render.
        MessagesScroll.ScrollToEnd();
    }

    private void AddMessageBubble(UserTicketMsgDto msg)
    {
        bool isUser = msg.IsFromUser;
        bool isSystem = msg.IsFromSystem;

        // A user bubble gets margin 80 left and 0 right, so it sits right and leaves space on the
        // left; other authors get the mirror image, and system messages are centered; width is
        // capped at 500.
        var bubble = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(isUser ? 80 : 0, 4, isUser ? 0 : 80, 4),
            HorizontalAlignment = isSystem ? System.Windows.HorizontalAlignment.Center
                : isUser ? System.Windows.HorizontalAlignment.Right
                : System.Windows.HorizontalAlignment.Left,
            MaxWidth = 500
        };
        // A resource reference rather than a fixed brush, so the background follows theme changes;
        // msg.BubbleColor is a resource key, not a color.
        bubble.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, msg.BubbleColor);

        var contentPanel = new System.Windows.Controls.StackPanel();

        // System messages get no author row, and their text below is smaller, italic and in the
        // secondary color.
        if (!isSystem)
        {
            // Author name + role icon
            var authorPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var iconControl = new System.Windows.Controls.ContentControl
            {
                Width = 12,
                Height = 12,
                Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            iconControl.SetResourceReference(FrameworkElement.StyleProperty, "GlyphIcon");
            // The icon is drawn by the GlyphIcon style, with its Tag taken from the resource named
            // by msg.AuthorIconKey.
            iconControl.SetResourceReference(FrameworkElement.TagProperty, msg.AuthorIconKey);
            authorPanel.Children.Add(iconControl);
            var authorText = new System.Windows.Controls.TextBlock
            {
                Text = msg.AuthorDisplay,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            authorText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
            authorPanel.Children.Add(authorText);
            contentPanel.Children.Add(authorPanel);
        }

        var contentText = new System.Windows.Controls.TextBlock
        {
            Text = msg.Content,
            TextWrapping = TextWrapping.Wrap,
            FontSize = isSystem ? 12 : 13,
            FontStyle = isSystem ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
            Margin = new Thickness(0, 4, 0, 0)
        };
        contentText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, isSystem ? "TextSecondary" : "TextPrimary");
        contentPanel.Children.Add(contentText);

        // Time
        var timeText = new System.Windows.Controls.TextBlock
        {
            Text = msg.CreatedAtFormatted,
            FontSize = 10,
            HorizontalAlignment = isUser ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // Time text uses the muted color and is right-aligned only for user messages.
        timeText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMuted");
        contentPanel.Children.Add(timeText);

        bubble.Child = contentPanel;
        MessagesPanel.Children.Add(bubble);
    }

    private void UpdateReplyPanelVisibility()
    {
        if (_ticket is null) return;

        bool isClosed = _ticket.IsClosed;

        // Once a ticket is loaded the reply panel is shown in both states; a closed ticket only
        // disables input and hides the close button.
        ReplyPanel.Visibility = Visibility.Visible;
        TxtReply.IsEnabled = !isClosed;
        BtnSendReply.IsEnabled = !isClosed;
        BtnCloseTicket.Visibility = isClosed ? Visibility.Collapsed : Visibility.Visible;

        // Clear the textbox if the ticket got closed between loads, otherwise
        // leftover text sits in a disabled input.
        if (isClosed)
        {
            TxtReply.Text = "";
            TxtReply.IsEnabled = false;
            BtnSendReply.IsEnabled = false;
        }
    }

    private async void BtnSendReply_Click(object sender, RoutedEventArgs e)
    {
        // Hides any earlier error before a new attempt.
        ErrorText.Visibility = Visibility.Collapsed;

        if (string.IsNullOrWhiteSpace(TxtReply.Text))
        {
            ShowError(Loc["Validation_EnterMessage"]);
            return;
        }

        if (_client is null) return;

        try
        {
            // Disabled while the request runs so the same reply is not sent twice; the finally
            // block re-enables it whatever the outcome.
            BtnSendReply.IsEnabled = false;

            // Whitespace-only text was rejected above, so the trimmed content is never empty here.
            var dto = new UserReplyRequestDto
            {
                Content = TxtReply.Text.Trim()
            };

            var result = await _client.ReplyToSupportTicketAsync(_ticketId, dto);

            if (result.IsSuccess)
            {
                // The box is cleared before reloading, so the reloaded thread shows the sent text
                // as a message, not in the input.
                TxtReply.Text = "";
                await LoadTicketAsync();
            }
            else
            {
                ShowError(result.ErrorMessage ?? Loc["Error_SendMessageFailed"]);
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
        }
        finally
        {
            BtnSendReply.IsEnabled = true;
        }
    }

    private async void BtnCloseTicket_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes, including closing the prompt, leaves the ticket open.
        if (ThemedMessageDialog.Show(
                Loc["Support_ConfirmCloseTicket2"],
                Loc["Common_Confirm"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        if (_client is null) return;

        try
        {
            BtnCloseTicket.IsEnabled = false;

            var result = await _client.CloseSupportTicketAsync(_ticketId);

            if (result.IsSuccess)
            {
                // Reloading redraws the header and switches the reply panel into its closed state.
                await LoadTicketAsync();
            }
            else
            {
                ShowError(result.ErrorMessage ?? Loc["Error_CloseTicketFailed"]);
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
        }
        finally
        {
            BtnCloseTicket.IsEnabled = true;
        }
    }

    /// <summary>
    /// The error stays visible until the next send attempt hides it.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
