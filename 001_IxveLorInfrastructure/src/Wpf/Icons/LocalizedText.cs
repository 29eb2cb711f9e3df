using System.Windows.Data;
using System.Windows.Markup;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Icons;

/// <summary>
/// Текст по ключу в XAML: <c>{ico:LocalizedText Key}</c>. Это привязка к индексатору
/// <see cref="LocalizationService"/>, поэтому текст обновляется при смене языка.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class LocalizedText : MarkupExtension
{
    public LocalizedText()
    {
    }

    public LocalizedText(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var binding = new Binding("[" + Key + "]")
        {
            Source = LocalizationService.Instance,
            Mode = BindingMode.OneWay,
        };
        return binding.ProvideValue(serviceProvider);
    }
}
