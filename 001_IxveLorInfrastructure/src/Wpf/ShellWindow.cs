/*
 * Keeps shell state for each window in attached properties: the title before any stage mark, the
 * search index, the compact-navigation flag and the remembered full navigation width. Marking an
 * environment rebuilds the title from the stored base and updates a flag shared by the whole
 * process, which raises ClientEnvironmentChanged only when it flips. EnableCompactNav reads the
 * first grid column of the window content, so it needs that content set first, and NavWidth then
 * reports the width for the window's current mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxveLor.Infrastructure.Configuration;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Оболочка окон панели: отметка стенда в заголовке, поиск заголовка, узкая навигация и
/// колокольчик уведомлений (присоединённые к окну свойства).
/// </summary>
public static partial class ShellWindow
{
    /// <summary>Ширина, ниже которой навигация становится узкой.</summary>
    public const double CompactNavThreshold = 900;

    /// <summary>
    /// Width of the navigation column while the window is compact.
    /// </summary>
    public const double CompactNavWidth = 64;

    /// <summary>
    /// Full width used when the first column had no absolute width above the compact width.
    /// </summary>
    public const double DefaultNavWidth = 240;

    private static readonly DependencyProperty BaseTitleProperty = DependencyProperty.RegisterAttached(
        "BaseTitle", typeof(string), typeof(ShellWindow), new PropertyMetadata(null));

    private static readonly DependencyProperty SearchProperty = DependencyProperty.RegisterAttached(
        "Search", typeof(ShellSearchIndex), typeof(ShellWindow), new PropertyMetadata(null));

    private static readonly DependencyProperty IsCompactNavProperty = DependencyProperty.RegisterAttached(
        "IsCompactNav", typeof(bool), typeof(ShellWindow), new PropertyMetadata(false));

    private static readonly DependencyProperty ExpandedNavWidthProperty = DependencyProperty.RegisterAttached(
        "ExpandedNavWidth", typeof(double), typeof(ShellWindow), new PropertyMetadata(DefaultNavWidth));

    /// <summary>Фокус в поле поиска заголовка (Ctrl+K).</summary>
    public static RoutedCommand FocusSearchCommand { get; } = new RoutedUICommand(
        "Search", nameof(FocusSearchCommand), typeof(ShellWindow),
        new InputGestureCollection { new KeyGesture(Key.K, ModifierKeys.Control) });

    /// <summary>Стадия сборки не показывается в версии на боевом стенде.</summary>
    public static bool HideStageInVersionDisplay { get; private set; }

    /// <summary>Стенд, отмеченный последним; меняется вместе с <see cref="HideStageInVersionDisplay"/>.</summary>
    public static event Action? ClientEnvironmentChanged;

    /// <summary>Отмечает окно стендом из настроек клиента.</summary>
    public static void ApplyClientEnvironment(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Production gets no mark; any other environment is shown by its enum name.
        var environment = ConfigurationManager.Instance.Configuration.Environment;
        Apply(window, environment == AppEnvironment.Production ? null : environment.ToString(),
            environment == AppEnvironment.Production);
    }

    /// <summary>Отмечает окно стендом, который назвал сервер.</summary>
    public static void ApplyServerEnvironment(Window window, string environment)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (string.IsNullOrWhiteSpace(environment))
            return;
        var name = environment.Trim();
        // "Production" and "prod" count as production in any letter case; for example, " staging "
        // becomes the mark "staging".
        var production = name.Equals("Production", StringComparison.OrdinalIgnoreCase)
            || name.Equals("prod", StringComparison.OrdinalIgnoreCase);
        Apply(window, production ? null : name, production);
    }

    private static void Apply(Window window, string? mark, bool production)
    {
        // The base title is captured on the first call only, so later calls replace the mark
        // instead of stacking, and "Panel [Test]" never becomes "Panel [Test] [Staging]".
        if (window.GetValue(BaseTitleProperty) is not string baseTitle)
        {
            baseTitle = window.Title ?? string.Empty;
            window.SetValue(BaseTitleProperty, baseTitle);
        }
        // TrimStart drops the leading space when the base title is empty, giving "[Test]".
        window.Title = mark == null ? baseTitle : $"{baseTitle} [{mark}]".TrimStart();

        // The flag is static and shared by all windows, so the window marked last decides its
        // value.
        var changed = HideStageInVersionDisplay != production;
        HideStageInVersionDisplay = production;
        if (changed)
            ClientEnvironmentChanged?.Invoke();
    }

    /// <summary>Создаёт (или возвращает уже созданный) индекс поиска окна.</summary>
    public static ShellSearchIndex EnableSearch(Window window, bool isAvailable)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (window.GetValue(SearchProperty) is not ShellSearchIndex index)
        {
            index = new ShellSearchIndex();
            window.SetValue(SearchProperty, index);
        }
        index.IsAvailable = isAvailable;
        return index;
    }

    /// <summary>Сужает левую навигацию, пока окно уже <see cref="CompactNavThreshold"/>.</summary>
    public static void EnableCompactNav(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Only an absolute first column wider than the compact width is remembered as the expanded
        // width; otherwise the default of 240 stays.
        if (window.Content is Grid { ColumnDefinitions.Count: > 0 } grid && grid.ColumnDefinitions[0].Width.IsAbsolute
            && grid.ColumnDefinitions[0].Width.Value > CompactNavWidth)
        {
            window.SetValue(ExpandedNavWidthProperty, grid.ColumnDefinitions[0].Width.Value);
        }

        void Update()
        {
            // ActualWidth is 0 before layout, which counts as not compact.
            var compact = window.ActualWidth > 0 && window.ActualWidth < CompactNavThreshold;
            // Returning when the mode is unchanged keeps ordinary resizes from rewriting the
            // column width.
            if ((bool)window.GetValue(IsCompactNavProperty) == compact)
                return;
            window.SetValue(IsCompactNavProperty, compact);
            // A collapsed (login) column stays collapsed.
            if (window.Content is Grid { ColumnDefinitions.Count: > 0 } g && g.ColumnDefinitions[0].Width.Value > 0)
                g.ColumnDefinitions[0].Width = NavWidth(window, false);
        }

        // The handler stays attached for the window's lifetime and re-checks the mode on every
        // resize; the direct call sets the initial mode.
        window.SizeChanged += (_, _) => Update();
        Update();
    }

    /// <summary>Ширина колонки навигации: нет в режиме входа, узкая в узком окне.</summary>
    public static GridLength NavWidth(Window window, bool isLogin)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (isLogin)
            return new GridLength(0);
        // Reads the flag set by EnableCompactNav; on a window where that never ran, the flag is
        // false and the expanded width is returned.
        return (bool)window.GetValue(IsCompactNavProperty)
            ? new GridLength(CompactNavWidth)
            : new GridLength((double)window.GetValue(ExpandedNavWidthProperty));
    }
}
