/*
 * Abstracts a library action button as a settable enabled flag, content and WPF visibility, so
 * code can drive it without a concrete control.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using IxveLor.AutoCAD.Plugin.Commands.User;
using Syberio.Commands.User.Activation;
using Syberio.Commands.User.Pages;

namespace Syberio.Commands.User.Library;

public interface ILibraryActionButton
{
    bool IsEnabled { get; set; }
    object Content { get; set; }
    System.Windows.Visibility Visibility { get; set; }
}
