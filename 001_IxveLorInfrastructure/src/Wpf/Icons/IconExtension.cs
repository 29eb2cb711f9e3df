/*
 * Turns an icon name into a frozen geometry parsed from a fixed table of path markup, both for
 * XAML through ProvideValue and for code through Find.
 */
using System.Windows.Markup;
using System.Windows.Media;

namespace IxveLor.Infrastructure.Wpf.Icons;

/// <summary><c>{ico:Icon Name}</c>: геометрия значка по имени (рисунок 24×24).</summary>
[MarkupExtensionReturnType(typeof(Geometry))]
public sealed class IconExtension : MarkupExtension
{
    /// <summary>
    /// Keys match regardless of case, so "refresh" and "Refresh" give the same icon.
    /// </summary>
    private static readonly Dictionary<string, string> PathData = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WarningTriangle"] = "F0 M12,2 L22.5,21 L1.5,21 Z M11,9 L13,9 L13,15 L11,15 Z M11,17 L13,17 L13,19 L11,19 Z",
        ["ShoppingBag"] = "F0 M5,7 L19,7 L20,22 L4,22 Z M8.5,7 L8.5,5.5 A3.5,3.5 0 0 1 15.5,5.5 L15.5,7 L14,7 L14,5.5 A2,2 0 0 0 10,5.5 L10,7 Z",
        ["Refresh"] = "M17.65,6.35 A8,8 0 1 0 19.73,14 L17.65,14 A6,6 0 1 1 16.24,7.76 L13,11 L20,11 L20,4 Z",
    };

    public IconExtension()
    {
    }

    public IconExtension(string name)
    {
        Name = name;
    }

    [ConstructorArgument("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Геометрия значка или <c>null</c> для неизвестного имени.</summary>
    public static Geometry? Find(string name)
    {
        if (string.IsNullOrEmpty(name) || !PathData.TryGetValue(name, out var data))
            return null;
        var geometry = Geometry.Parse(data);
        // Frozen geometry can be shared across elements and threads; each call still parses a new
        // instance.
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// An unknown or empty name gives null to the target property.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Find(Name)!;
}
