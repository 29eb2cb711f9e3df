namespace IxveLor.Infrastructure.Wpf.ViewModels;

/// <summary>
/// The numbers the Developer cabinet's menu carries — releases and reviews kept waiting, sales
/// with an unfinished or rejected step — together with the bookkeeping the cabinet's loads need
/// so each figure lands only once its answer is the one still wanted. Every load takes an epoch
/// before it starts. An epoch only moves forward, so an answer that lands late is recognised
/// and set aside rather than put back in place of the answer the menu is showing now.
/// </summary>
public sealed class DeveloperAttentionMarks
{
  private int currentEpoch;

  /// <summary>
  /// Each figure starts at <see cref="MenuBadge.None"/>: nothing is shown until a load lands.
  /// </summary>
  public MenuBadge Releases { get; private set; } = MenuBadge.None;
  public MenuBadge Reviews { get; private set; } = MenuBadge.None;
  public MenuBadge Sales { get; private set; } = MenuBadge.None;

  /// <summary>
  /// Starts a new load and returns its epoch. The figures themselves are not touched, so what
  /// the menu shows stays in place until the new answer replaces it.
  /// </summary>
  public int Begin()
  {
    // Each call moves the epoch forward, so only the newest caller's epoch stays current and every
    // earlier one becomes stale.
    int epoch = ++currentEpoch;
    return epoch;
  }

  /// <summary>Stamps past every load in flight and clears the figures.</summary>
  public void Reset()
  {
    // Moving the epoch here makes every load still in flight stale, so none of them can write a
    // figure back after the clear.
    ++currentEpoch;
    Reviews = Sales = MenuBadge.None;
    Releases = MenuBadge.None;
  }

  /// <summary>Whether the epoch still is the one of the latest load.</summary>
  public bool IsCurrent( int epoch) => epoch == currentEpoch;

  /// <summary>
  /// Writes the releases and reviews figures, when the epoch still is the one wanted. True when the
  /// figures were put in place.
  /// </summary>
  public bool TrySetReleasesAndReviews( int epoch, MenuBadge releases, MenuBadge reviews)
  {
    // A stale epoch leaves both figures untouched, so releases and reviews always come from the
    // same load.
    if (!IsCurrent( epoch))
    {
      return false;
    }

    Releases = releases;
    Reviews = reviews;
    return true;
  }

  /// <summary>
  /// Writes a sales payload's badge, when no later load has stamped past the epoch. True
  /// when the badge was put in place.
  /// </summary>
  public bool TrySetSales( int epoch, MenuBadge sales)
  {
    // Sales carries the same epoch check on its own, so it can land apart from releases and
    // reviews while still refusing a stale answer.
    if (!IsCurrent( epoch))
    {
      return false;
    }

    Sales = sales;
    return true;
  }
}
