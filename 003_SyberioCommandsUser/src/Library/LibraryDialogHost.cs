using System.Windows;
namespace Syberio.Commands.User.Library;

/// <summary>
/// Shows a message to the user and returns the member of <see cref="MessageBoxResult"/> they picked.
/// <paramref name="dangerous"/> marks a message whose OK action may lose unsaved work.
/// </summary>
public delegate MessageBoxResult LibraryDialog(string message, string title, MessageBoxButton button, MessageBoxImage icon, bool dangerous);
