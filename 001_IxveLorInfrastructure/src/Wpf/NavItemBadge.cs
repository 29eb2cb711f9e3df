/*
 * Attached properties that keep a side-menu item's badge state (text, warning, neutral and shown
 * flags) on the item itself. Apply copies one MenuBadge onto an item in a single call, and the
 * typed Get/Set pairs are how XAML and code read and write each property.
 */
using System.Windows;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace IxveLor.Infrastructure.Wpf;

/// <summary>
/// Присоединённые свойства бейджа пункта sidenav.
///
/// <para>
/// Висят на самом пункте меню и читаются триггерами его шаблона.
/// </para>
/// </summary>
public static class NavItemBadge
{
    /// <summary>
    /// The default is an empty string, so an item that never received a badge reads as having no
    /// text rather than null.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(NavItemBadge), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsWarningProperty =
        DependencyProperty.RegisterAttached(
            "IsWarning", typeof(bool), typeof(NavItemBadge), new PropertyMetadata(false));

    public static readonly DependencyProperty IsNeutralProperty =
        DependencyProperty.RegisterAttached(
            "IsNeutral", typeof(bool), typeof(NavItemBadge), new PropertyMetadata(false));

    /// <summary>
    /// The default is false, so an item that Apply never touched reads as not shown, whatever the
    /// other three values are.
    /// </summary>
    public static readonly DependencyProperty IsShownProperty =
        DependencyProperty.RegisterAttached(
            "IsShown", typeof(bool), typeof(NavItemBadge), new PropertyMetadata(false));

    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);

    public static bool GetIsWarning(DependencyObject element) => (bool)element.GetValue(IsWarningProperty);
    public static void SetIsWarning(DependencyObject element, bool value) => element.SetValue(IsWarningProperty, value);

    public static bool GetIsNeutral(DependencyObject element) => (bool)element.GetValue(IsNeutralProperty);
    public static void SetIsNeutral(DependencyObject element, bool value) => element.SetValue(IsNeutralProperty, value);

    public static bool GetIsShown(DependencyObject element) => (bool)element.GetValue(IsShownProperty);
    public static void SetIsShown(DependencyObject element, bool value) => element.SetValue(IsShownProperty, value);

    /// <summary>
    /// All four properties are overwritten from the badge, so a warning or neutral flag from an
    /// earlier badge never lingers. A null item fails at the first SetValue.
    /// </summary>
    public static void Apply(DependencyObject item, MenuBadge badge)
    {
        SetText(item, badge.Text);
        SetIsWarning(item, badge.IsWarning);
        SetIsNeutral(item, badge.IsNeutral);
        SetIsShown(item, badge.IsShown);
    }
}
