/*
 * Adapts PluginConnectionManager to IHostConnections. It attaches to the manager's register and
 * unregister events only while at least one Changed handler is attached.
 */
using IxveLor.Infrastructure.SdkGateway;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// Adapts the plugin connection manager to <see cref="IHostConnections"/>.
/// </summary>
internal sealed class PluginHostConnections : IHostConnections
{
    private readonly PluginConnectionManager _manager;
    private System.EventHandler? _changed;

    public PluginHostConnections(PluginConnectionManager manager)
    {
        _manager = manager;
    }

    public event System.EventHandler? Changed
    {
        add
        {
            // The first subscriber hooks both manager events, and the removal of the last
            // subscriber unhooks them. This way an idle adapter holds no handlers on the manager.
            if (_changed == null)
            {
                _manager.PluginRegistered += OnPluginChanged;
                _manager.PluginUnregistered += OnPluginChanged;
            }
            _changed += value;
        }
        remove
        {
            _changed -= value;
            if (_changed == null)
            {
                _manager.PluginRegistered -= OnPluginChanged;
                _manager.PluginUnregistered -= OnPluginChanged;
            }
        }
    }

    public IReadOnlyList<PluginConnectionInfo> Active => _manager.ActivePlugins;

    public int CleanupDead() => _manager.CleanupDeadPlugins();

    /// <summary>
    /// Registration and removal both raise the same Changed event; the connection details are
    /// dropped.
    /// </summary>
    private void OnPluginChanged(object? sender, PluginConnectionInfo info)
    {
        _changed?.Invoke(this, System.EventArgs.Empty);
    }
}
