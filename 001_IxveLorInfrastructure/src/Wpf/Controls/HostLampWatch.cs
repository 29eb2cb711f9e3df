/*
 * Keeps a status lamp text in step with the open plugin connections. HostLampWatch repaints
 * through a callback whenever the IHostConnections source raises Changed. It also runs a periodic
 * timer that asks the source to drop connections whose process has exited. The timer does not
 * repaint the lamp itself. TextFor turns the connection list into the lamp text.
 */
using System.Threading;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.SdkGateway;

namespace IxveLor.Infrastructure.Wpf.Controls;

/// <summary>
/// Minimal connection-state contract <see cref="HostLampWatch"/> drives the
/// host lamp from.
/// </summary>
public interface IHostConnections
{
    /// <summary>Raised when a connection registers or unregisters.</summary>
    event System.EventHandler? Changed;

    IReadOnlyList<PluginConnectionInfo> Active { get; }

    /// <summary>Removes connections whose process has exited. Returns the
    /// number removed.</summary>
    int CleanupDead();
}

/// <summary>
/// Keeps the host-linked lamp in sync with the open plugin connections.
/// </summary>
public sealed class HostLampWatch : System.IDisposable
{
    private readonly IHostConnections _connections;
    private readonly System.Action<IReadOnlyList<PluginConnectionInfo>> _show;
    private readonly System.TimeSpan _period;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Guards Start and Stop so that repeated calls do not subscribe twice or dispose twice.
    /// </summary>
    private bool _started;

    public HostLampWatch(
        IHostConnections connections,
        System.Action<IReadOnlyList<PluginConnectionInfo>> show,
        System.TimeSpan period)
    {
        System.ArgumentNullException.ThrowIfNull(connections, LocKeys.HostLamp.GuardConnectionsNull);
        System.ArgumentNullException.ThrowIfNull(show, LocKeys.HostLamp.GuardShowNull);
        _connections = connections;
        _show = show;
        _period = period;
    }

    /// <summary>Subscribe + paint once + start the steady liveness re-check.</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        _connections.Changed += OnChanged;
        // Paints once straight away, because Changed only fires on later registrations or
        // removals.
        _show(_connections.Active);
        // The first tick comes one full period after Start, then one follows every period, on a
        // thread-pool thread.
        _timer = new System.Threading.Timer(_ => OnLivenessTick(), null, _period, _period);
    }

    /// <summary>Unsubscribe + stop the steady timer (idempotent).</summary>
    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _connections.Changed -= OnChanged;
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();

    private void OnChanged(object? _, System.EventArgs e) => _show(_connections.Active);

    private void OnLivenessTick()
    {
        try
        {
            // The number removed is discarded. The lamp updates only if the removal raises
            // Changed. A failure is recorded so that it does not escape the timer callback.
            _connections.CleanupDead();
        }
        catch (System.Exception ex)
        {
            FailureFunnel.Record(ex, "wpf-controls:host-lamp:cleanup-tick", "Host-lamp dead-connection cleanup tick failed");
        }
    }

    /// <summary>Build the lamp text from the live connections.</summary>
    public static string? TextFor(IReadOnlyCollection<PluginConnectionInfo> active)
    {
        System.ArgumentNullException.ThrowIfNull(active, LocKeys.HostLamp.GuardActiveNull);
        var loc = IxveLor.Infrastructure.Localization.LocalizationService.Instance;
        // Returns null when there are no connections. With two or more connections it shows only
        // the count, for example 3 gives the ConnectedCount text formatted with 3.
        if (active.Count == 0) return null;

        if (active.Count > 1)
            return string.Format(loc[LocKeys.HostLamp.ConnectedCount], active.Count);

        // There is exactly one connection here. It shows a family name only if that connection's
        // release code is non-blank and AutoCadSeries recognises it; otherwise it shows the
        // unknown-host text.
        using var it = active.GetEnumerator();
        it.MoveNext();
        var key = it.Current.HostReleaseCode;
        return !string.IsNullOrWhiteSpace(key)
               && AutoCadSeries.TryGetDisplayName(key, out var family)
            ? string.Format(loc[LocKeys.HostLamp.ConnectedFamily], family)
            : loc[LocKeys.HostLamp.ConnectedUnknown];
    }
    /// <summary>
    /// Offered as a default period; the constructor uses whatever period it is given.
    /// </summary>
    public static readonly System.TimeSpan LivenessPeriod = System.TimeSpan.FromSeconds(15);
}
