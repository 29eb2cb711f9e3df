/*
 * Only a boxed true shows the element; false, null or any other value collapses it. ConvertBack
 * returns true only for Visible, so Hidden converts back to false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace IxveLor.Infrastructure.Wpf.Helpers;

[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v == Visibility.Visible;
}
