namespace IxveLor.Infrastructure.Wpf.ViewModels;

using System.Globalization;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

/// <summary>
/// One invitation as a row of the team dialog's pending list: who it went to, the role
/// offered, and when it was made and runs out — dated in the reporting zone, or the
/// machine's own when none is given.
/// </summary>
public sealed class InvitationRowItem
{
  /// <summary>The invitation's own id, what cancelling one refers to.</summary>
  public Guid InvitationId { get; init; }

  /// <summary>The address the invitation went to, as it was sent.</summary>
  public string Email { get; init; } = string.Empty;

  /// <summary>The role as the team section shows it.</summary>
  public string RoleText { get; init; } = string.Empty;

  /// <summary>
  /// When the invitation was made and when it runs out, in one translated line.
  /// </summary>
  public string DatesText { get; init; } = string.Empty;

  /// <summary>Whether the service will take this invitation back.</summary>
  public bool CanCancel { get; init; }

  /// <summary>Forms one row, formatting its dates once so every host shows the same instant.</summary>
  public static InvitationRowItem From( StudioInvitationResponseDto invitation, TimeZoneInfo zone = null)
  {
    // Email is copied as given; a null from the service replaces the empty default.
    ArgumentNullException.ThrowIfNull( invitation);
    return new InvitationRowItem
    {
      InvitationId = invitation.InvitationId, Email = invitation.Email, RoleText = DeveloperTeam.RoleText( invitation.Role), DatesText = string.Format( CultureInfo.CurrentCulture, LocalizationService.Instance[Loc.BinRuntimeInvitedSPathCreatedSExpiresS_sJRBWNHC], DeveloperDates.LocalDateText( invitation.CreatedAt, zone), DeveloperDates.LocalDateText( invitation.ExpiresAt, zone)),
      CanCancel = invitation.CanCancel
    };
  }
}
