using System.Windows;
using IxveLor.Infrastructure.Configuration;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>Набор акцентных цветов окна.</summary>
public enum AccentPalette
{
    User
}

/// <summary>
/// Тема панели: словарь стилей и палитра (светлая или тёмная) в ресурсах приложения.
/// Смена темы заменяет только палитру; стили берут кисти через DynamicResource и
/// перекрашиваются сами.
/// </summary>
public sealed class ThemeService
{
    private const string ThemeRoot = "pack://application:,,,/IxveLor.Infrastructure;component/src/Wpf/Themes/";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static ThemeService Instance { get; } = new();

    private ResourceDictionary? _styles;
    private readonly Dictionary<ResourceDictionary, ResourceDictionary> _palettes = new();
    private readonly List<ResourceDictionary> _targets = new();
    private AppTheme _theme = AppTheme.Dark;

    private ThemeService()
    {
    }

    /// <summary>Действующая палитра тёмная (для System — по теме Windows).</summary>
    public bool IsDarkMode { get; private set; } = true;

    /// <summary>Подключает словарь стилей и палитру к ресурсам приложения.</summary>
    public void Initialize(AccentPalette palette)
    {
        if (Application.Current is { } app)
            Apply(app.Resources);
    }

    /// <summary>
    /// Ставит тему окну. Окно приложения, где тема уже подключена, наследует её; окно вне
    /// приложения (или до <see cref="Initialize"/>) получает свои словари.
    /// </summary>
    public void ApplyTheme(Window window, AccentPalette palette)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (Application.Current?.Resources is { } appResources && _targets.Contains(appResources))
            return;
        Apply(window.Resources);
    }

    public void SwitchTheme(AppTheme theme)
    {
        _theme = theme;
        IsDarkMode = ResolveDark(theme);
        // Every dictionary the theme was put into switches palette, the application's and any
        // window's own.
        foreach (var target in _targets.ToList())
            Apply(target);
    }

    private void Apply(ResourceDictionary target)
    {
        IsDarkMode = ResolveDark(_theme);
        var palette = new ResourceDictionary { Source = new Uri(ThemeRoot + (IsDarkMode ? "Dark.xaml" : "Light.xaml"), UriKind.Absolute) };
        _styles ??= new ResourceDictionary { Source = new Uri(ThemeRoot + "Styles.xaml", UriKind.Absolute) };

        if (_palettes.TryGetValue(target, out var previous))
            target.MergedDictionaries.Remove(previous);
        // The palette goes first so the styles dictionary, merged after it, resolves its brushes.
        target.MergedDictionaries.Insert(0, palette);
        if (!target.MergedDictionaries.Contains(_styles))
            target.MergedDictionaries.Add(_styles);
        _palettes[target] = palette;
        if (!_targets.Contains(target))
            _targets.Add(target);
    }

    private static bool ResolveDark(AppTheme theme) => theme switch
    {
        AppTheme.Light => false,
        AppTheme.System => !SystemUsesLightTheme(),
        _ => true
    };

    private static bool SystemUsesLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is int value && value != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
