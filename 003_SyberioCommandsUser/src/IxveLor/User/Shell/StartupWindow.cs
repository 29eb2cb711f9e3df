/*
 * Builds a borderless, fixed-size 360 by 140 window in code, centred on the screen, with a
 * localized loading line above a thin indeterminate bar. It has no buttons, so closing it is up to
 * the code that opened it.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.User
{
    /// <summary>
    /// Окно запуска: держится на экране, пока идёт автовход, и закрывается, когда открывается главное
    /// окно или окно входа.
    /// </summary>
    public sealed class StartupWindow : Window
    {
        public StartupWindow()
        {
            // There is no title bar, so the window has no close or minimize buttons of its own.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Still listed on the taskbar under the localized title, so the app can be found while
            // it waits.
            ShowInTaskbar = true;
            Width = 360;
            Height = 140;
            Title = LocalizationService.Instance["Startup_Title"];

            var panel = new StackPanel { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = LocalizationService.Instance["Startup_Loading"],
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
            });
            // Indeterminate because the wait it covers has no measurable progress.
            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
            Content = panel;
        }
    }
}
