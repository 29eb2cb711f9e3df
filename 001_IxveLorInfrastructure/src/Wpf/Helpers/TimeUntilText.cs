namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
/// Converts an absolute UTC display timestamp into the remaining-time text shown in the header.
/// </summary>
public static class TimeUntilText
{
    /// <summary>
    /// Formats the remaining display lifetime. Returns the "about to expire" text once the
    /// remaining time is under a minute; otherwise shows whole minutes or, at an hour or more,
    /// whole hours.
    /// </summary>
    public static string Format(
        DateTime targetUtc,
        DateTime nowUtc,
        string lessThanMinute,
        string minutesFormat,
        string hoursFormat)
    {
        var remaining = targetUtc - nowUtc;
        // A target in the past gives a negative span, so expired times also show the
        // under-a-minute text.
        if (remaining.TotalMinutes < 1)
        {
            return lessThanMinute;
        }

        if (remaining.TotalHours < 1)
        {
            // Casting truncates: 59.9 minutes shows as 59.
            return string.Format(minutesFormat, (int)remaining.TotalMinutes);
        }

        // Hours truncate too, so 1 h 59 min shows as 1.
        return string.Format(hoursFormat, (int)remaining.TotalHours);
    }
}
