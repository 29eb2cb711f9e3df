using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace IxveLor.Infrastructure.Wpf.Helpers
{
    /// <summary>
    /// Converts an icon key string (e.g. "IconBox") to a Geometry resource.
    /// </summary>
    [ValueConversion(typeof(string), typeof(Geometry))]
    public sealed partial class IconKeyToGeometryConverter : IValueConverter
    {
        /// <summary>
        /// One-way converter: a Geometry cannot be turned back into its key, so two-way bindings
        /// through it throw.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
