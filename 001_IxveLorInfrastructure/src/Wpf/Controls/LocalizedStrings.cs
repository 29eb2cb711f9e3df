using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// Источник строк для привязок XAML (<c>{Binding [Key], Source={x:Static controls:LocalizedStrings.Instance}}</c>):
/// та же служба локализации, её индексатор оповещает о смене языка.
/// </summary>
public static class LocalizedStrings
{
    public static LocalizationService Instance => LocalizationService.Instance;
}
