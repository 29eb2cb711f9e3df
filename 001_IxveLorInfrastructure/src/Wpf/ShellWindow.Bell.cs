/*
 * Registers an attached property that stores a window's notification feed, with typed get and set
 * accessors that reject a null window.
 */
using System.Windows;
using IxveLor.Infrastructure.Wpf.Bell;

namespace IxveLor.Infrastructure.Wpf;

public static partial class ShellWindow
{
    /// <summary>The notification feed the window's bell shows; <c>null</c> hides the bell (sign-in mode).</summary>
    public static readonly DependencyProperty BellProperty = DependencyProperty.RegisterAttached(
        "Bell", typeof(NotificationFeed), typeof(ShellWindow), new PropertyMetadata(null));

    public static NotificationFeed? GetBell(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return (NotificationFeed?)window.GetValue(BellProperty);
    }

    public static void SetBell(Window window, NotificationFeed? feed)
    {
        ArgumentNullException.ThrowIfNull(window);
        // The value is stored on the window itself, so each window carries its own feed.
        window.SetValue(BellProperty, feed);
    }
}
