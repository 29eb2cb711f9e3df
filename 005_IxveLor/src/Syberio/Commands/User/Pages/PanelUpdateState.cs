using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Syberio.Commands.User.Devices;
using Syberio.Commands.User.Pages;

namespace Syberio.Commands.User.Pages;

/// <summary>Whether an installed panel has a newer build on its channel.</summary>
public enum PanelUpdateState
{
    /// <summary>
    /// Unknown is the zero value. ChannelEmpty is a separate state from UpToDate.
    /// </summary>
    Unknown,
    UpToDate,
    Available,
    ChannelEmpty,
}
