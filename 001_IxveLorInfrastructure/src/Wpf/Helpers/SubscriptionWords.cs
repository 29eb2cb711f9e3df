/*
 * Maps raw status and period codes to localized display labels, for code and for WPF bindings.
 * Known codes are looked up in the shared localization instance, unknown codes pass through
 * unchanged, and null becomes an empty string. The converter chooses the mapping from its binding
 * parameter.
 */
using System.Globalization;
using System.Windows.Data;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>Maps internal status/period codes to localized user-facing labels.</summary>
public static class SubscriptionWords
{
    /// <summary>
    /// Expression-bodied, so Instance is fetched anew on every mapping call rather than stored.
    /// </summary>
    private static LocalizationService L => LocalizationService.Instance;

    /// <summary>
    /// Matching is exact and case-sensitive: "trial" gives the SubscriptionStatusTrial label, while
    /// "Trial" matches no arm and is returned as is.
    /// </summary>
    public static string Status(string? status) => status switch
    {
        "active" => L["SubscriptionStatusActive"],
        "unpaid" => L["SubscriptionStatusUnpaid"],
        "cancelled" => L["SubscriptionStatusCancelled"],
        "low_balance" => L["SubscriptionStatusLowBalance"],
        "paused" => L["SubscriptionStatusPaused"],
        "trial" => L["SubscriptionStatusTrial"],
        _ => status ?? string.Empty,
    };

    public static string Period(string? period) => period switch
    {
        "month" => L["PeriodMonthly"],
        "semester" => L["PeriodSemester"],
        _ => period ?? string.Empty,
    };

    public static string Ticket(string? status) => status switch
    {
        "pending" => L["TicketStatusPending"],
        "awaiting_reply" => L["TicketStatusAwaitingReply"],
        "in_progress" => L["TicketStatusInProgress"],
        "resolved" => L["TicketStatusResolved"],
        "closed" => L["TicketStatusClosed"],
        _ => status ?? string.Empty,
    };

    /// <summary>
    /// Some codes are shared with Status but map to License keys, so callers must pick the matching
    /// method.
    /// </summary>
    public static string License(string? status) => status switch
    {
        "active" => L["LicenseStatusActive"],
        "paused" => L["LicenseStatusPaused"],
        "cancelled" => L["LicenseStatusCancelled"],
        "expired" => L["LicenseStatusExpired"],
        "revoked" => L["LicenseStatusRevoked"],
        _ => status ?? string.Empty,
    };
}

/// <summary>Converter: parameter selects "Period" | "Ticket" | "License"; anything else maps as a status.</summary>
[ValueConversion(typeof(string), typeof(string))]
public sealed class SubscriptionWordConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or unrecognized parameter falls to Status; a non-string value reaches the mapper
        // as null and converts to an empty string.
        return (parameter as string) switch
        {
            "Period" => SubscriptionWords.Period(value as string),
            "Ticket" => SubscriptionWords.Ticket(value as string),
            "License" => SubscriptionWords.License(value as string),
            _ => SubscriptionWords.Status(value as string),
        };
    }

    /// <summary>
    /// Labels cannot be mapped back to codes, so two-way bindings through this converter throw.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
