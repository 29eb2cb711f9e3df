/*
 * Defines library list filters and a message box delegate.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Syberio.Commands.User.Pages;
using Syberio.Commands.User.Profile;
using Theme = IxveLor.AutoCAD.Plugin.Commands.App.PluginTheme;

namespace Syberio.Commands.User.Library;

public enum LibraryFilter
{
    All,
    Installed,
    Updates,
    NotInstalled
}

/// <summary>
/// Takes the same text, title, buttons and icon as a WPF message box, adds a dangerous flag, and
/// returns the clicked MessageBoxResult.
/// </summary>
public delegate System.Windows.MessageBoxResult LibraryDialog(string message, string title, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon, bool dangerous);
