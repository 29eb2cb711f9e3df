using System.Globalization;
using System.Windows.Data;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
/// Catalog card width: fits as many 280 DIP cards plus gap as the available width allows, then
/// spreads the available width evenly across them, less the gap and one DIP.
/// </summary>
[ValueConversion(typeof(double), typeof(double))]
public sealed class CatalogCardWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not a double, such as null before layout, is treated as zero width.
        double available = value is double dv ? dv : 0;

        // The gap comes from the converter parameter, parsed with the invariant culture; a missing
        // or unparsable parameter means no gap.
        double gap = double.TryParse(parameter as string, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedGap)
            ? parsedGap
            : 0;

        return For(available, gap);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Card width for the given available width and gap.
    /// </summary>
    /// <param name="available">Panel viewport width in DIP (0 when not yet laid out).</param>
    /// <param name="gap">Horizontal gap between cards in DIP.</param>
    /// <returns>Card width, never less than 280.</returns>
    public static double For(double available, double gap)
    {
        const double baseCardWidth = 280;
        double slotWidth = baseCardWidth + gap;

        // A NaN width or one narrower than a single slot gets the base width.
        if (double.IsNaN(available) || available < slotWidth)
        {
            return baseCardWidth;
        }

        // Example: available 1000 and gap 16 give slots of 296, so 3 cards fit, and floor(1000/3)
        // - 16 - 1 = 316.
        double count = Math.Floor(available / slotWidth);

        return Math.Max(baseCardWidth, Math.Floor(available / count) - gap - 1);
    }
}
