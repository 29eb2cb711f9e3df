using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace IxveLor.Infrastructure.Wpf.Helpers;

/// <summary>
///     Frame'i tek sayfalık kullanıma ayarlar: gezinti çubuğunu gizler, geri/ileri komutlarını
///     (Alt+Sol / Alt+Sağ) etkisizleştirir ve her gezintiden sonra geri geçmişini boşaltır.
/// </summary>
public static class SinglePageFrame
{
    public static void Apply(Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // Hides the built-in back and forward bar; keyboard and mouse navigation commands are
        // blocked by the bindings below.
        frame.NavigationUIVisibility = NavigationUIVisibility.Hidden;

        // Geri/ileri komutları yutulur ve hiçbir zaman çalıştırılabilir sayılmaz.
        frame.CommandBindings.Add(BypassCommandBinding(NavigationCommands.BrowseBack));
        // Bindings on the frame catch these commands before its own navigation handling runs.
        frame.CommandBindings.Add(BypassCommandBinding(NavigationCommands.BrowseForward));

        frame.Navigated += (_, _) =>
        {
            // The back history is cleared after every navigation, so CanGoBack stays false and
            // earlier pages are not kept in the journal.
            while (frame.CanGoBack)
                frame.RemoveBackEntry();
        };
    }

    // Komutu işlenmiş sayan ve çalıştırılamaz bildiren bağlama.
    private static CommandBinding BypassCommandBinding(ICommand command)
        => new(command,
            (_, e) => e.Handled = true,
            (_, e) =>
            {
                // Reporting that the command cannot run also disables any button bound to it.
                e.CanExecute = false;
                e.Handled = true;
            });
}
