using System.Windows.Data;
using System.Windows.Markup;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Icons;

/// <summary>
/// <c>{ico:LocalizedText Key}</c>: текст ключа на текущем языке; привязка к индексатору службы
/// локализации, поэтому текст меняется вместе с языком.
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
            Mode = BindingMode.OneWay
        };
        return binding.ProvideValue(serviceProvider);
    }
}
