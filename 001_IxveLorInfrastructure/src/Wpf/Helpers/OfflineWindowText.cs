/*
 * Picks localized messages from a bound code and an optional day count. For returns the
 * clock-not-set text for DateClockNotSet and the grace-days text for the offline codes when days
 * is positive. Every other case gets the no-grace text. Hint returns text only in the
 * positive-days offline case.
 */
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Helpers;

public static class OfflineWindowText
{
    private static LocalizationService S => LocalizationService.Instance;

    private static bool IsOfflineBoundDate(string? bound) =>
        bound is LicenseErrorCodes.DateOffline
            or LicenseErrorCodes.DateOfflineUntested
            or LicenseErrorCodes.DateOfflineSaved
            or LicenseErrorCodes.DateOfflineNosave
            or LicenseErrorCodes.DateOfflineBlocked;

    public static string For(string? bound, int? days)
    {
        // For example, DateOfflineSaved with 3 days formats offlineGraceDays with 3. The same code
        // with 0 or null days gives offlineGraceNone.
        return bound switch
        {
            LicenseErrorCodes.DateClockNotSet => S["offlineTrialClockNotSet"],
            _ when IsOfflineBoundDate(bound) => days is > 0
                ? string.Format(S["offlineGraceDays"], days.Value)
                : S["offlineGraceNone"],
            _ => S["offlineGraceNone"],
        };
    }

    public static string? Hint(string? bound, int? days)
    {
        // "is not > 0" is true for null, zero and negative values.
        if (days is not > 0 || !IsOfflineBoundDate(bound))
            return null;

        return S["offlineTrialClockNotSet"];
    }

}
