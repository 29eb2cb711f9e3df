/*
 * A one-way WPF value converter that turns a developer product list item into its rating text
 * through DeveloperMoney.RatingText.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
///     Bir geliştirici ürününün değerlendirme satırını gösterim metnine çevirir; metin
///     <see cref="DeveloperMoney.RatingText"/> ile hesaplanır.
/// </summary>
[ValueConversion(typeof(DeveloperProductListItem), typeof(string))]
public sealed class ProductRatingTextConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a DeveloperProductListItem, including null, is passed on as null.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture)
        => DeveloperMoney.RatingText(value as DeveloperProductListItem);

    /// <summary>
    /// Writing back from the target throws, so a TwoWay binding would fail on update.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();
}
