/*
 * Abstracts a button whose enabled state, content and WPF Visibility are settable.
 */
using System.Windows;
namespace Syberio.Commands.User.Library;

public interface ILibraryActionButton
{
    bool IsEnabled { get; set; }
    object Content { get; set; }
    Visibility Visibility { get; set; }
}
