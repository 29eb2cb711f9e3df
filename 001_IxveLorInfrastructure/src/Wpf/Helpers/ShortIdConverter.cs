using System;
using System.Globalization;
using System.Windows.Data;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
///     Kimliklerin kısa gösterimi — değerin ilk <see cref="Length"/> karakteri. Yalnız görsel
///     temsil kırpılır; geri dönüştürme desteklenmez.
/// </summary>
[ValueConversion(typeof(object), typeof(string))]
public sealed class ShortIdConverter : IValueConverter
{
    /// <summary>
    /// Example: a 36-character Guid string shows as its first 8 characters; shorter values show
    /// unchanged.
    /// </summary>
    public const int Length = 8;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null shows as empty text.
        var text = value?.ToString() ?? string.Empty;
        return text.Length <= Length
            ? text
            : text[..Length];
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
