using System;
using System.Globalization;

using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.Wpf
{
    // Admin-only expiration edit: everything the UI says about shortening a
    // subscription. Extending needs no warning; shortening one needs a second,
    // explicit confirmation, because it takes paid-for time away.
    public static class LicenseExpirationChange
    {
        /// <summary>
        /// Returns the warning text only when paid time is actually taken away; null means no
        /// second confirmation.
        /// </summary>
        public static string? ShortenLine(DateTime? currentUtc, DateTime newUtc, DateTime nowUtc)
        {
            if (currentUtc is not { } current)
                // No current date: nothing to shorten.
                return null;
            if (newUtc >= current)
                return null; // extending: no second warning
            // A new date in the past is handled by the dialog's own past-date prompt.
            if (newUtc <= nowUtc)
                // Already expired by the new date, so no paid time is given away.
                return null;

            var from = SubscriptionDates.ToMoscow(current);
            var to = SubscriptionDates.ToMoscow(newUtc);
            // Counts Moscow calendar days. Example: from the 20th 23:59 to the 17th 23:59 gives 3;
            // any time on the same Moscow day gives 0.
            var days = (from.Date - to.Date).Days;
            var localization = LocalizationService.Instance;
            if (days >= 1)
                return string.Format(localization.CurrentCulture,
                    localization["LicenseMgmt_ExpirationShortenConfirmFmt"],
                    SubscriptionDates.MoscowDate(current), SubscriptionDates.MoscowDate(newUtc), days);
            // Same calendar day: days would read "0", so name the hours instead.
            return string.Format(localization.CurrentCulture,
                localization["LicenseMgmt_ExpirationShortenSameDayFmt"],
                from.ToString("HH:mm", CultureInfo.InvariantCulture),
                to.ToString("HH:mm", CultureInfo.InvariantCulture));
        }
    }
}
