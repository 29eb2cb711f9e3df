/*
 * Decides whether an order needs the auto-renewal notice and, when it does, appends that notice to
 * the amount text after one blank line.
 */
using System;

namespace IxveLor.Infrastructure.Wpf;

public static class RecurringConsentNotice
{
    private static readonly string[] OneOffOrderTypes = { "Purchase", "Maintenance", "AddSeats" };

    public static bool AppliesTo(string? orderType)
    {
        // A missing or blank type counts as recurring, so the notice is shown rather than skipped.
        if (string.IsNullOrWhiteSpace(orderType))
        {
            return true;
        }

        foreach (string oneOff in OneOffOrderTypes)
        {
            // Case is ignored, so "addseats" also counts as one-off.
            if (string.Equals(orderType, oneOff, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static string Compose(string amountText, bool recurring, Func<string, string> localized)
    {
        ArgumentNullException.ThrowIfNull(localized);
        if (!recurring)
        {
            return amountText;
        }

        return $"{amountText}{Environment.NewLine}{Environment.NewLine}{localized("Purchase_AutoRenewNoticeMessage")}";
    }
}
