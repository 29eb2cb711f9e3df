namespace IxveLor.Infrastructure.Wpf.ViewModels;

using System.Globalization;
using IxveLor.Infrastructure.Localization;

/// <summary>
/// Date formatting for the Developer cabinet, converting the single moment once to the reporting zone
/// and formatting it once so every host shows the same instant rather than
/// each converting on its own. A null zone means the machine's own.
/// </summary>
public static class DeveloperDates
{
  /// <summary>One instant in the cabinet's date format, in the given zone or in the machine's own.</summary>
  public static string LocalDateText( DateTime moment, TimeZoneInfo zone = null) =>
    TimeZoneInfo.ConvertTimeFromUtc( moment.Kind == DateTimeKind.Local ? moment.ToUniversalTime() : DateTime.SpecifyKind( moment, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local).ToString( Loc.BinRuntimeTimeFormat_5OCp9ET1eBQi, CultureInfo.InvariantCulture);
}
