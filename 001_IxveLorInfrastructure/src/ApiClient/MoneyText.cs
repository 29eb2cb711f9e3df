using System.Globalization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>
/// A money amount as the panel writes it, without a currency: digits grouped by the culture,
/// kopecks only when there are any. The same number form as <c>PageHelpers.L.PlanAmountPattern</c>.
/// </summary>
public static class MoneyText
{
    public static string Number(decimal amount, IFormatProvider? culture = null)
        => amount.ToString("#,0.##", culture ?? CultureInfo.CurrentCulture);
}
