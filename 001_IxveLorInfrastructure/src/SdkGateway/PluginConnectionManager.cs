using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using IxveLor.Infrastructure.Logging;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// One plug-in instance registered with the panel through the gateway pipe (request codes 80 register,
/// 82 heartbeat, 81 unregister).
/// </summary>
public sealed class PluginConnectionInfo
{
    public PluginConnectionInfo(
        string pluginInstanceId,
        string? pluginVersion,
        string? hostApplicationName,
        int? hostProcessId,
        DateTime registeredAtUtc)
    {
        PluginInstanceId = pluginInstanceId;
        PluginVersion = pluginVersion;
        HostApplicationName = hostApplicationName;
        HostProcessId = hostProcessId;
        RegisteredAtUtc = registeredAtUtc;
        LastHeartbeatUtc = registeredAtUtc;
        HostReleaseCode = ReleaseCodeOf(hostApplicationName);
    }

    public string PluginInstanceId { get; }

    public string? PluginVersion { get; }

    /// <summary>As the plug-in sends it, for example "AutoCAD R24.1".</summary>
    public string? HostApplicationName { get; }

    /// <summary>The R-series code within <see cref="HostApplicationName"/> ("R24.1"), or null when it names none.</summary>
    public string? HostReleaseCode { get; }

    public int? HostProcessId { get; }

    public DateTime RegisteredAtUtc { get; }

    public DateTime LastHeartbeatUtc { get; internal set; }

    private static string? ReleaseCodeOf(string? hostApplicationName)
    {
        if (string.IsNullOrWhiteSpace(hostApplicationName))
        {
            return null;
        }

        Match match = Regex.Match(hostApplicationName, @"\bR\d+(\.\d+)?\b", RegexOptions.IgnoreCase);
        return match.Success ? match.Value.ToUpperInvariant() : null;
    }
}

/// <summary>
/// The plug-in instances that registered through the gateway, for the tray, the status bar lamp and the hidden
/// panel's lifetime. A plug-in whose host process has gone, or that has not sent a heartbeat within
/// <see cref="HeartbeatTimeout"/>, is dead and is dropped by <see cref="CleanupDeadPlugins"/>.
/// </summary>
public sealed class PluginConnectionManager : IDisposable
{
    /// <summary>Three missed heartbeats of the plug-in's 30 s interval.</summary>
    public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(90);

    public static PluginConnectionManager Instance { get; } = new();

    private readonly Dictionary<string, PluginConnectionInfo> _plugins = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    private readonly Func<DateTime> _utcNow;
    private readonly Func<int, bool> _processAlive;

    public PluginConnectionManager(Func<DateTime>? utcNow = null, Func<int, bool>? processAlive = null)
    {
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _processAlive = processAlive ?? IsProcessAlive;
    }

    public event EventHandler<PluginConnectionInfo>? PluginRegistered;

    public event EventHandler<PluginConnectionInfo>? PluginUnregistered;

    /// <summary>Raised with the new count whenever a plug-in is added or removed.</summary>
    public event EventHandler<int>? ActivePluginsCountChanged;

    public IReadOnlyList<PluginConnectionInfo> ActivePlugins
    {
        get { lock (_sync) return _plugins.Values.ToList(); }
    }

    public bool HasActivePlugins
    {
        get { lock (_sync) return _plugins.Count > 0; }
    }

    /// <summary>Adds the plug-in, or renews it when the instance is already registered.</summary>
    public PluginConnectionInfo Register(string pluginInstanceId, string? pluginVersion, string? hostApplicationName, int? hostProcessId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginInstanceId);
        var info = new PluginConnectionInfo(pluginInstanceId, pluginVersion, hostApplicationName, hostProcessId, _utcNow());
        int count;
        lock (_sync)
        {
            _plugins[pluginInstanceId] = info;
            count = _plugins.Count;
        }

        IpcDiagLog.Write($"PluginConnectionManager: registered {pluginInstanceId} ({hostApplicationName}, pid {hostProcessId})");
        PluginRegistered?.Invoke(this, info);
        ActivePluginsCountChanged?.Invoke(this, count);
        return info;
    }

    /// <summary>False when the instance is not registered (the panel restarted since), so the plug-in registers again.</summary>
    public bool Heartbeat(string? pluginInstanceId)
    {
        if (string.IsNullOrWhiteSpace(pluginInstanceId))
        {
            return false;
        }

        lock (_sync)
        {
            if (!_plugins.TryGetValue(pluginInstanceId, out PluginConnectionInfo? info))
            {
                return false;
            }

            info.LastHeartbeatUtc = _utcNow();
            return true;
        }
    }

    public bool Unregister(string? pluginInstanceId)
    {
        if (string.IsNullOrWhiteSpace(pluginInstanceId))
        {
            return false;
        }

        PluginConnectionInfo? info;
        int count;
        lock (_sync)
        {
            if (!_plugins.Remove(pluginInstanceId, out info))
            {
                return false;
            }

            count = _plugins.Count;
        }

        IpcDiagLog.Write($"PluginConnectionManager: unregistered {pluginInstanceId}");
        PluginUnregistered?.Invoke(this, info);
        ActivePluginsCountChanged?.Invoke(this, count);
        return true;
    }

    /// <summary>Drops the dead plug-ins and returns how many were dropped.</summary>
    public int CleanupDeadPlugins()
    {
        DateTime now = _utcNow();
        List<PluginConnectionInfo> dead;
        int count;
        lock (_sync)
        {
            dead = _plugins.Values
                .Where(p => now - p.LastHeartbeatUtc > HeartbeatTimeout
                            || (p.HostProcessId is > 0 && !_processAlive(p.HostProcessId.Value)))
                .ToList();
            foreach (PluginConnectionInfo p in dead)
            {
                _plugins.Remove(p.PluginInstanceId);
            }

            count = _plugins.Count;
        }

        foreach (PluginConnectionInfo p in dead)
        {
            IpcDiagLog.Write($"PluginConnectionManager: dropped dead plug-in {p.PluginInstanceId}");
            PluginUnregistered?.Invoke(this, p);
        }

        if (dead.Count > 0)
        {
            ActivePluginsCountChanged?.Invoke(this, count);
        }

        return dead.Count;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _plugins.Clear();
        }
    }

    private static bool IsProcessAlive(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The process exists but may not be inspected; it is not dead.
            return true;
        }
    }
}
