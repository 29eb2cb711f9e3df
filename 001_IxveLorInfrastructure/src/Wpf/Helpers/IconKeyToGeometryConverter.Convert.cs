using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace IxveLor.Infrastructure.Wpf.Helpers
{
    public sealed partial class IconKeyToGeometryConverter
    {
        /// <summary>
        /// Looks the key up among the application's resources (the theme holds the icon
        /// geometries); an empty or unknown key gives no geometry.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string key || string.IsNullOrWhiteSpace(key))
                return null!;
            return Application.Current?.TryFindResource(key) as Geometry ?? (object)null!;
        }
    }
}
