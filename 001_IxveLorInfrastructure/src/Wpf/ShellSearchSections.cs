/*
 * Collects the visible toggle buttons in a navigation panel's logical tree and takes a caption for
 * each. It publishes them as one search group, and opening an item checks the matching button.
 * Publishing again under the same key replaces the previous list, so calling this again after the
 * panel changes keeps the group current.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Публикует разделы навигации окна в поиск заголовка: каждая видимая кнопка-переключатель
/// панели навигации становится строкой, открытие которой включает эту кнопку.
/// </summary>
public static class ShellSearchSections
{
    public const string GroupKey = "sections";

    public static void Publish(ShellSearchIndex index, FrameworkElement navPanel)
    {
        ArgumentNullException.ThrowIfNull(index);
        // A missing panel leaves the index untouched rather than clearing the group.
        if (navPanel == null)
            return;

        var items = new List<ShellSearchItem>();
        foreach (var button in ToggleButtons(navPanel))
        {
            if (button.Visibility != Visibility.Visible)
                continue;
            var title = TextOf(button);
            if (string.IsNullOrWhiteSpace(title))
                continue;
            var target = button;
            items.Add(new ShellSearchItem(title, string.Empty, () => target.IsChecked = true));
        }

        index.Publish(GroupKey, LocalizationService.Instance["Shell_Search_Sections"], items);
    }

    private static IEnumerable<ToggleButton> ToggleButtons(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject d)
                continue;
            // A toggle button is returned without searching inside it, so buttons nested in
            // another toggle's content are not listed.
            if (d is ToggleButton toggle)
            {
                yield return toggle;
                continue;
            }
            foreach (var nested in ToggleButtons(d))
                yield return nested;
        }
    }

    private static string? TextOf(ToggleButton button)
    {
        // The automation name takes priority over the visible content, so icon-only buttons still
        // get a title.
        var name = AutomationProperties.GetName(button);
        if (!string.IsNullOrWhiteSpace(name))
            return name;
        return button.Content switch
        {
            string text => text,
            TextBlock block => block.Text,
            DependencyObject d => FirstText(d),
            _ => button.Content?.ToString()
        };
    }

    private static string? FirstText(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is TextBlock block && !string.IsNullOrWhiteSpace(block.Text))
                return block.Text;
            if (child is string s && !string.IsNullOrWhiteSpace(s))
                return s;
            // The search is depth-first, so the first non-blank text in logical order is used, for
            // example the label next to an icon in a StackPanel.
            if (child is DependencyObject d && FirstText(d) is { } found)
                return found;
        }
        return null;
    }
}
