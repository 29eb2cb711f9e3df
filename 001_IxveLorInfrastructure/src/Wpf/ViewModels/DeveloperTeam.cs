namespace IxveLor.Infrastructure.Wpf.ViewModels;

using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

/// <summary>
/// Helpers for the team section of the Developer cabinet. The dialog that talks to the
/// endpoint is a separate piece of work; this one decides what's worth showing.
/// </summary>
public static class DeveloperTeam
{
  /// <summary>
  /// The role as the team section shows it: the known studio roles translated, any other
  /// as the service gave it.
  /// </summary>
  public static string RoleText( string role) => role switch
  {
    StudioRoles.Admin => LocalizationService.Instance[Loc.BinRuntimeAdministrator_BZXPm8eR],
    StudioRoles.Developer => LocalizationService.Instance[Loc.Developer_Developer_W8s8CvBC],
    StudioRoles.Viewer => LocalizationService.Instance[Loc.Developer_Viewer_1YO49f3C],
    StudioAccessModes.Forum => LocalizationService.Instance[Loc.BinRuntimeStudioReviewsTheForum_3xQhUxfI],

    // Any other role is shown as the service gave it
    _ => role ?? string.Empty
  };

  /// <summary>
  /// The invitations still waiting at this moment: pending and not yet expired.
  /// </summary>
  public static IReadOnlyList<StudioInvitationResponseDto> PendingInvitations( IEnumerable<StudioInvitationResponseDto> all)
  {
    ArgumentNullException.ThrowIfNull( all);
    // Both conditions must hold: a pending invitation past expiry is dropped. The result is copied
    // into a new list, so later changes to the source do not reach it.
    return [.. all.Where( invitation => invitation.Status == StudioInvitationStatuses.Pending && !invitation.IsExpired)];
  }
}
