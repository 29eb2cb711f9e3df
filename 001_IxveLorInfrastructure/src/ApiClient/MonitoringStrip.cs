using System.Globalization;
using IxveLor.Contracts;
using IxveLor.Contracts.Admin;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>The monitoring summary strip's reading of the four dashboard readings.</summary>
/// <remarks><para>
/// The strip summarizes <b>system state</b>: one chip per subsystem (API, incidents, errors, platform,
/// licensing, renewals). The input is only the already-fetched readings; apart from the time handed to
/// the API tile, nothing else is consulted, so the same inputs read the same way.
/// </para><para>
/// A missing reading reads as the localized "no data yet" (<c>Monitoring_Strip_NoData</c>), <b>never</b>
/// as a healthy zero. The API tile's incomplete-measurement line is shown on the API chip as an
/// attention line rather than swallowed.
/// </para><para>
/// <see cref="Compose"/> also produces the <i>combined</i> level of the API chip: the worst of its health,
/// its availability and p95 levels and the incomplete-measurement warning. The availability and p95
/// lines the chip shows are the same lines the API tile prints.
/// </para></remarks>
public static class MonitoringStrip
{
  /// <summary>The API chip's key.</summary>
  public const string ApiKey = "Api";

  /// <summary>The persisted-incident chip's key.</summary>
  public const string IncidentsKey = "Incidents";

  /// <summary>The network-error chip's key.</summary>
  public const string ErrorsKey = "Errors";

  /// <summary>The route-platform chip's key.</summary>
  public const string PlatformKey = "Platform";

  /// <summary>The licensing chip's key.</summary>
  public const string LicensingKey = "Licensing";

  /// <summary>The renewal chip's key.</summary>
  public const string RenewalsKey = "Renewals";

  /// <summary>The cue an alarm or warning chip's text carries at its front.</summary>
  public const string AlarmMarker = "▲ ";

  /// <summary>The least height kept for the list below the strip.</summary>
  public const double MinListHeight = 200;

  /// <summary>Inputs with no reading loaded.</summary>
  public static readonly MonitoringStrip.Inputs Nothing = new(null, null, null, null);

  /// <summary>
  /// Maps the already-fetched readings to the band's chips, in display order, each wearing its localized
  /// text and level.
  /// </summary>
  public static IReadOnlyList<MonitoringStrip.Item> Compose(MonitoringStrip.Inputs inputs, Func<string, string> loc, DateTime utcNow)
  {
    // Both are used on every path, so a null fails at once rather than partway through building
    // the chips.
    ArgumentNullException.ThrowIfNull(inputs);
    ArgumentNullException.ThrowIfNull(loc);

    // Counts and format arguments follow the current UI culture, so digits and separators match
    // the rest of the localized text.
    CultureInfo culture = CultureInfo.CurrentCulture;
    string noData = loc("Monitoring_Strip_NoData");
    // Six chips at most, one per key, always added in the same display order: API, incidents,
    // errors, platform, licensing, renewals.
    List<MonitoringStrip.Item> items = new(6);

    if (inputs.Status is { } status)
    {
      // Normalized once so the "unknown" checks below and the health mapping compare the same
      // value.
      string apiStatus = SystemHealth.Normalize(status.ApiStatus);
      ApiTile.Presentation api = ApiTile.Compose(status, loc, utcNow);
      List<string> attentionLines = new();

      // A breach the API tile printed reads on this chip too, as the tile prints it.
      if (IsBreached(api.AvailabilityLevel) && api.AvailabilityLine is not null)
      {
        attentionLines.Add(api.AvailabilityLine);
      }

      if (IsBreached(api.P95Level) && api.P95Line is not null)
      {
        attentionLines.Add(api.P95Line);
      }

      // The note the measurement was incomplete with: on the chip, not only on the tile, so the summary
      // never reads calm over an incomplete result.
      if (api.IncompleteLine is not null)
      {
        attentionLines.Add(api.IncompleteLine);
      }

      // With no API health and nothing to report, the chip reads as no data rather than as calm.
      if (apiStatus == "unknown" && attentionLines.Count == 0)
      {
        // Status came back without an API health and nothing needs attention: nothing was measured.
        items.Add(new(MonitoringStrip.ApiKey, string.Format(culture, loc("Monitoring_Strip_ApiFmt"), noData), MonitoringStrip.Level.NoData));
      }
      else
      {
        // An unknown health that still carries attention lines leads with "no data", so a breach
        // is never shown beside a health that was not measured.
        string chip = apiStatus == "unknown"
          ? noData
          : loc(SystemHealth.Presentation(apiStatus).MessageKey);

        List<string> parts = new() { chip };
        parts.AddRange(attentionLines);

        // An unknown health enters as Calm, not NoData, so the tile's own levels decide the
        // colour. For example, health "healthy", a Warning p95 and an incomplete note combine to
        // Warning.
        MonitoringStrip.Level combined = MonitoringStrip.Worst(
          apiStatus == "unknown" ? MonitoringStrip.Level.Calm : MonitoringStrip.OfHealth(apiStatus),
          MonitoringStrip.OfTile(api.AvailabilityLevel),
          MonitoringStrip.OfTile(api.P95Level),
          api.IncompleteLine is null ? MonitoringStrip.Level.Calm : MonitoringStrip.Level.Warning);

        items.Add(new(
          MonitoringStrip.ApiKey,
          string.Format(culture, loc("Monitoring_Strip_ApiFmt"), string.Join(" · ", parts)),
          combined));
      }

      // Any active incident raises the chip to Alarm; zero incidents reads Calm.
      items.Add(MonitoringStrip.CountItem(MonitoringStrip.IncidentsKey, "Monitoring_Strip_IncidentsFmt", status.ActiveIncidents, MonitoringStrip.Level.Alarm, loc, culture));

      // The count comes from the tile's own counting, so the chip and the tile always agree on the
      // number.
      int errors = ErrorsTile.Count(status);
      items.Add(new(
        MonitoringStrip.ErrorsKey,
        string.Format(culture, loc("Monitoring_Strip_ErrorsFmt"), loc(ErrorsTile.Compose(status, loc).LabelKey), errors.ToString(culture)),
        errors > 0 ? MonitoringStrip.Level.Warning : MonitoringStrip.Level.Calm));
    }
    else
    {
      // Without a status, all three chips that depend on it show no data instead of zero counts.
      items.Add(new(MonitoringStrip.ApiKey, string.Format(culture, loc("Monitoring_Strip_ApiFmt"), noData), MonitoringStrip.Level.NoData));
      items.Add(new(MonitoringStrip.IncidentsKey, string.Format(culture, loc("Monitoring_Strip_IncidentsFmt"), noData), MonitoringStrip.Level.NoData));
      // The errors format still takes a label argument, so the fixed 24-hour label fills that slot
      // while the count slot reads no data.
      items.Add(new(MonitoringStrip.ErrorsKey, string.Format(culture, loc("Monitoring_Strip_ErrorsFmt"), loc("Admin_Errors24h"), noData), MonitoringStrip.Level.NoData));
    }

    // The route platform speaks the same health vocabulary (healthy/degraded/unhealthy/unknown).
    string platform = SystemHealth.Normalize(inputs.PlatformStatus);
    // An absent or unrecognised platform status normalizes to "unknown" and reads as no data.
    items.Add(platform == "unknown"
      ? new(MonitoringStrip.PlatformKey, string.Format(culture, loc("Monitoring_Strip_PlatformFmt"), noData), MonitoringStrip.Level.NoData)
      : new(MonitoringStrip.PlatformKey, string.Format(culture, loc("Monitoring_Strip_PlatformFmt"), loc(SystemHealth.Presentation(platform).MessageKey)), MonitoringStrip.OfHealth(platform)));

    // Licensing and renewals: a missing summary reads as no data, not as a calm 0/0.
    items.Add(inputs.Licensing is { } licensing
      ? new(
        MonitoringStrip.LicensingKey, string.Format(culture, loc("Monitoring_Strip_LicensingFmt"), licensing.SuccessfulValidations, licensing.FailedValidations), MonitoringStrip.Level.Calm)
      : new(MonitoringStrip.LicensingKey, string.Format(culture, loc("Monitoring_Strip_LicensingNoDataFmt"), noData), MonitoringStrip.Level.NoData));

    // The renewal pair reads side by side on one chip, renewed first.
    items.Add(inputs.Renewals is { } renewals
      ? new(
        MonitoringStrip.RenewalsKey, string.Format(culture, loc("Monitoring_Strip_RenewalsFmt"), renewals.Renewed, renewals.Refused), MonitoringStrip.Level.Calm)
      : new(MonitoringStrip.RenewalsKey, string.Format(culture, loc("Monitoring_Strip_RenewalsNoDataFmt"), noData), MonitoringStrip.Level.NoData));

    // The band always gets exactly six chips, whichever readings are missing.
    return items;
  }

  /// <summary>How a chip's text renders in the band: alarm and warning chips wear <see cref="AlarmMarker"/> at the front.</summary>
  /// <remarks>
  /// The colour conveys nothing a screen reader can use, so a chip that needs attention also carries a
  /// textual cue.
  /// </remarks>
  public static string Display(MonitoringStrip.Item item)
  {
    ArgumentNullException.ThrowIfNull(item);

    // NoData and Calm chips carry no marker, so only chips that need attention are flagged in
    // text.
    return item.Level is MonitoringStrip.Level.Alarm or MonitoringStrip.Level.Warning
      ? $"{MonitoringStrip.AlarmMarker}{item.Text}"
      : item.Text;
  }

  /// <summary>The theme brush resource key a chip's level wears.</summary>
  /// <remarks>
  /// Returns a theme resource key, not a literal colour; any level other than alarm, warning and calm
  /// wears the muted tone.
  /// </remarks>
  public static string BrushKey(MonitoringStrip.Level level) =>
    level switch
    {
      MonitoringStrip.Level.Alarm => "ErrorRed",
      MonitoringStrip.Level.Warning => "WarningOrange",
      MonitoringStrip.Level.Calm => "TextSecondary",
      _ => "TextMuted",
    };

  /// <summary>Caps the height the tiles group wraps into: <c>min(pageHeight − chromeHeight − MinListHeight, pageHeight × 0.5)</c>, at least 0, infinite while the page's height is unset.</summary>
  public static double TilesMaxHeight(double pageHeight, double chromeHeight) =>
    pageHeight <= 0 ? double.PositiveInfinity : Math.Max(0, Math.Min(pageHeight * 0.5, pageHeight - chromeHeight - MinListHeight));

  /// <summary>
  /// Any positive count takes the given level and zero reads Calm. A missing reading never reaches
  /// here, so zero is a real count.
  /// </summary>
  private static MonitoringStrip.Item CountItem(string key, string formatKey, int count, MonitoringStrip.Level whenAny, Func<string, string> loc, CultureInfo culture)
  {
    return new(key, string.Format(culture, loc(formatKey), count.ToString(culture)), count > 0 ? whenAny : MonitoringStrip.Level.Calm);
  }

  /// <summary>
  /// Only Warning and Critical count as breaches worth repeating on the chip; any other level adds
  /// no line.
  /// </summary>
  private static bool IsBreached(ApiTile.Level level) => level is ApiTile.Level.Warning or ApiTile.Level.Critical;

  /// <summary>
  /// Any value other than the three known health words maps to NoData, including "unknown".
  /// </summary>
  private static MonitoringStrip.Level OfHealth(string normalized) =>
    normalized switch
    {
      "healthy" => MonitoringStrip.Level.Calm,
      "degraded" => MonitoringStrip.Level.Warning,
      "unhealthy" => MonitoringStrip.Level.Alarm,
      _ => MonitoringStrip.Level.NoData,
    };

  /// <summary>
  /// Every tile level other than Critical and Warning counts as Calm, so it never lowers a combined
  /// level.
  /// </summary>
  private static MonitoringStrip.Level OfTile(ApiTile.Level level) =>
    level switch
    {
      ApiTile.Level.Critical => MonitoringStrip.Level.Alarm,
      ApiTile.Level.Warning => MonitoringStrip.Level.Warning,
      _ => MonitoringStrip.Level.Calm,
    };

  /// <summary>Escalation order of a chip's paint: the alarm outweighs warning outweighs calm outweighs the missing reading.</summary>
  private static int Rank(MonitoringStrip.Level level) =>
    level switch
    {
      MonitoringStrip.Level.Alarm => 3,
      MonitoringStrip.Level.Warning => 2,
      MonitoringStrip.Level.Calm => 1,
      _ => 0,
    };

  /// <summary>
  /// Chips are ranked through Rank, not by enum order, because Alarm is declared before Warning.
  /// When ranks tie, the first level given is returned.
  /// </summary>
  private static MonitoringStrip.Level Worst(params MonitoringStrip.Level[] levels) =>
    levels.OrderByDescending(MonitoringStrip.Rank).First();

  /// <summary>One chip of the summary band: its stable key, its display text, its level.</summary>
  /// <param name="Key">One of <see cref="ApiKey"/>, <see cref="IncidentsKey"/>, <see cref="ErrorsKey"/>, <see cref="PlatformKey"/>, <see cref="LicensingKey"/> and <see cref="RenewalsKey"/>: the part an activation routes by.</param>
  /// <param name="Text">The localized text the chip wears, without the alarm marker <see cref="Display"/> adds.</param>
  /// <param name="Level">How the chip is marked.</param>
  public sealed record Item(string Key, string Text, MonitoringStrip.Level Level);

  /// <summary>The readings the chips render from: one slot each, <c>null</c> while unloaded.</summary>
  /// <remarks>The four readings stay independent: one missing leaves its chips on the no-data reading while the rest keep theirs.</remarks>
  /// <param name="Status">The last successful system status; leaves the API, incidents and errors chips on no data when <c>null</c>.</param>
  /// <param name="PlatformStatus">The last successful route platform status; leaves the Platform chip on no data when <c>null</c>.</param>
  /// <param name="Licensing">The last successful licensing audit summary; leaves the Licensing chip on no data when <c>null</c>.</param>
  /// <param name="Renewals">The last successful renewal audit summary; leaves the Renewals chip on no data when <c>null</c>.</param>
  public sealed record Inputs(SystemStatus? Status, string? PlatformStatus, LicenseAuditSummary? Licensing, RenewalSummary? Renewals);

  /// <summary>How a chip is marked; the strongest wins when a chip combines more than one reading.</summary>
  public enum Level
  {
    /// <summary>No reading was loaded for the subsystem, never a calm zero.</summary>
    NoData,

    /// <summary>The reading holds nothing to care about.</summary>
    Calm,

    /// <summary>Something needs attention now.</summary>
    Alarm,

    /// <summary>Something is worth a look.</summary>
    Warning,
  }
}
