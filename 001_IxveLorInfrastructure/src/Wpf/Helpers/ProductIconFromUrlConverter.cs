/*
 * A binding converter that wraps the bound value in a new ProductIcon at a fixed size of 36 on
 * every conversion. Values that are not strings reach ProductIcon as null, and converting back
 * throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using IxveLor.Infrastructure.Wpf.Controls;

namespace IxveLor.Infrastructure.Wpf.Helpers;

[ValueConversion(typeof(string), typeof(ProductIcon))]
public sealed class ProductIconFromUrlConverter : IValueConverter
{
    private const int DefaultSize = 36;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return new ProductIcon(value as string, DefaultSize);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
