namespace IxveLor.Infrastructure.Wpf.ViewModels;

using System.Globalization;
using IxveLor.Infrastructure.Localization;

/// <summary>
/// One figure worth a nav item's place rather than a line of prose. Rendered only while
/// <see cref="IsShown"/>, so the empty value costs the host nothing. A warning figure is flagged
/// by <see cref="IsWarning"/>; an informational figure keeps the neutral treatment.
/// </summary>
public readonly record struct MenuBadge( string Text, bool IsWarning, bool IsNeutral = false)
{
  /// <summary>No figure at all.</summary>
  public static MenuBadge None => new( string.Empty, false, false);

  /// <summary>Whether there is a figure to render at all.</summary>
  public bool IsShown => Text.Length > 0;
}

/// <summary>
/// The figures the Developer cabinet's menu carries, each from the payload the page's own load
/// already holds, so the menu never draws a second request of its own. What each figure is is
/// pure policy: counts share one shape, an unfinished KYC step is a warning.
/// </summary>
public static class DeveloperMenuBadges
{
  /// <summary>
  /// The largest count shown as written; past it the badge shows this figure with a suffix.
  /// A badge is a signal that there is something to open rather than the number of it.
  /// </summary>
  public const int MaxShownCount = 99;

  /// <summary>Releases: rejected releases waiting for the member.</summary>
  public static MenuBadge Releases( bool loaded, int rejectedReleases) => Count( loaded, rejectedReleases);

  /// <summary>Reviews: feedback still waiting for an answer.</summary>
  public static MenuBadge Reviews( bool loaded, int withoutReply) => Count( loaded, withoutReply);

  /// <summary>
  /// Sales: a warning only where the member's KYC has not been started, is still in progress, or
  /// came back rejected.
  /// </summary>
  public static MenuBadge Sales( bool loaded, string kycStatus)
  {
    // Until the payload is loaded no badge shows, so an unknown KYC state never reads as a
    // warning.
    if (!loaded)
    {
      return MenuBadge.None;
    }

    KycStage stage = KycSteps.StageOf( kycStatus);
    // Every other stage, including any the stage lookup maps an unexpected status to, shows no
    // badge; the KYC badge carries fixed text rather than a count.
    return stage is KycStage.NotSubmitted or KycStage.Pending or KycStage.Rejected ? new MenuBadge( Loc.Sales_DeveloperKycPendingBadge_YVkFFxXBiEaK, IsWarning: true) : MenuBadge.None;
  }

  /// <summary>
  /// A count's shape: nothing until loaded and above zero, capped past <see cref="MaxShownCount"/>.
  /// </summary>
  private static MenuBadge Count( bool loaded, int count)
  {
    // Zero and negative counts show nothing, matching an empty badge.
    if (!loaded || count <= 0)
    {
      return MenuBadge.None;
    }

    // For example 150 shows as 99 followed by the suffix, while 99 itself shows as written.
    string text = count > MaxShownCount ? MaxShownCount.ToString( CultureInfo.InvariantCulture) + Loc.GlobalAvvln2jJ1Z : count.ToString( CultureInfo.InvariantCulture);
    return new MenuBadge( text, false);
  }
}
