using System;
using System.Timers;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.SdkGateway;
using Timer = System.Timers.Timer;

namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Keeps a panel process that was started hidden open while plugins are attached to it, and closes it once nothing
/// has been attached for a while and the host is no longer running.
/// </summary>
public sealed class HiddenPanelLifetime : IDisposable
{
    private readonly PluginConnectionManager m_plugins;
    private readonly Action m_requestShutdown;
    private readonly ILogger m_logger;
    private readonly TimeSpan m_grace;
    private readonly TimeSpan m_firstAttachWindow;
    private readonly Func<bool> m_isHostAlive;
    private readonly Timer m_timer;
    private readonly object m_gate = new();

    /// <summary>
    /// Null means no countdown is running; it is set when nothing is attached and cleared when a
    /// plugin attaches or the user takes over.
    /// </summary>
    private DateTime? m_deadlineUtc;
    private bool m_tookOver;
    private bool m_hasSeenAConnection;
    /// <summary>
    /// Set after the first extension while the host is alive, so the "asking it to finish" message
    /// is logged once per idle stretch rather than on every sweep.
    /// </summary>
    private bool m_checkShutdown;
    private bool m_disposed;

    public HiddenPanelLifetime(
        PluginConnectionManager plugins,
        Action requestShutdown,
        ILogger logger,
        TimeSpan? grace = null,
        TimeSpan? sweepInterval = null,
        TimeSpan? firstAttachWindow = null,
        Func<bool>? isHostAlive = null)
    {
        ArgumentNullException.ThrowIfNull(plugins);
        ArgumentNullException.ThrowIfNull(requestShutdown);
        ArgumentNullException.ThrowIfNull(logger);

        m_plugins = plugins;
        m_requestShutdown = requestShutdown;
        m_logger = logger;
        m_grace = grace ?? TimeSpan.FromMinutes(2);
        m_firstAttachWindow = firstAttachWindow ?? TimeSpan.FromMinutes(10);
        // The host check runs outside the lock, so a slow check does not block IsUnclaimed or
        // UserTookOver.
        m_isHostAlive = isHostAlive ?? AutoCadPresence.IsRunning;

        // AutoReset keeps the sweep repeating; the first evaluation comes from Start, not from the
        // timer.
        m_timer = new Timer((sweepInterval ?? TimeSpan.FromSeconds(15)).TotalMilliseconds) { AutoReset = true };
        m_timer.Elapsed += OnTimerElapsed;
    }

    public bool IsUnclaimed
    {
        get
        {
            lock (m_gate)
            {
                return !m_tookOver && !m_plugins.HasActivePlugins;
            }
        }
    }

    public void Start()
    {
        m_plugins.ActivePluginsCountChanged += OnPluginsChanged;
        m_timer.Start();
        m_logger.Info($"Hidden panel unclaimed — process will close after {m_grace.TotalSeconds:0}s unless the host reattaches.");
        // Evaluating at once starts the first-attach countdown without waiting for the first
        // sweep.
        Evaluate(DateTime.UtcNow);
    }

    /// <summary>
    /// Stands the monitor down for good when the user opens the panel. The monitor is not resurrected afterwards.
    /// </summary>
    public void UserTookOver()
    {
        lock (m_gate)
        {
            if (m_tookOver)
            {
                return;
            }

            m_tookOver = true;
            m_deadlineUtc = null;
        }

        // Unsubscribed outside the lock; a sweep already running may still enter Evaluate and
        // returns at the m_tookOver check.
        m_plugins.ActivePluginsCountChanged -= OnPluginsChanged;
        m_timer.Stop();
        m_logger.Info("User reopened the panel - abandoning the hidden process's pipe listener for good.");
    }

    /// <summary>
    /// Checks the attached plugins and runs the countdown. The first countdown uses the first-attach window, later
    /// ones the grace period. When the countdown has run out with nothing attached and the host is still running, the
    /// countdown is extended by the grace period; once the host has gone, the process is asked to shut down.
    /// </summary>
    public void Evaluate(DateTime nowUtc)
    {
        if (m_disposed)
        {
            return;
        }

        // Dead plugins are cleared first so that HasActivePlugins below does not keep a countdown
        // from starting.
        m_plugins.CleanupDeadPlugins();

        bool shouldCheckShutdown = false;
        lock (m_gate)
        {
            if (m_tookOver)
            {
                return;
            }

            if (m_plugins.HasActivePlugins)
            {
                // Once a connection has been seen, later countdowns use the grace period.
                m_hasSeenAConnection = true;
                m_checkShutdown = false;
                if (m_deadlineUtc is not null)
                {
                    m_logger.Debug("Reconnected inside the grace window - this process stops answering the panel name.");
                    m_deadlineUtc = null;
                }
                return;
            }

            if (m_deadlineUtc is null)
            {
                // Example: with defaults, a panel never attached gets 600 s; after a connection
                // has been seen and lost, it gets 120 s.
                TimeSpan window = m_hasSeenAConnection ? m_grace : m_firstAttachWindow;
                m_deadlineUtc = nowUtc + window;
                m_logger.Info($"No panel attached — closing in {window.TotalSeconds:0}s unless it reattaches.");
                return;
            }

            if (nowUtc < m_deadlineUtc.Value)
            {
                return;
            }

            shouldCheckShutdown = true;
        }

        if (shouldCheckShutdown)
        {
            if (m_isHostAlive())
            {
                lock (m_gate)
                {
                    // Re-checked under the lock because the user or a plugin may have arrived
                    // while the host check ran unlocked.
                    if (m_tookOver || m_plugins.HasActivePlugins)
                    {
                        return;
                    }

                    // Pushes the deadline one grace period on, so the host is checked again no
                    // more often than every grace period while it keeps running.
                    m_deadlineUtc = nowUtc + m_grace;
                    if (m_checkShutdown)
                    {
                        return;
                    }

                    m_checkShutdown = true;
                }

                m_logger.Info("Host still running with nothing connected - asking it to finish shutting down.");
                return;
            }

            m_logger.Info("No panel attached and the host has finished shutting down - closing.");
            // Stop the poll before asking for the shutdown.
            m_timer.Stop();
        }

        // Reached only when the deadline has passed and the host is gone; every other path returns
        // first.
        m_requestShutdown();
    }

    public void Dispose()
    {
        if (m_disposed)
        {
            return;
        }

        // Not locked, so a sweep that already passed the disposed check may still finish after
        // Dispose returns.
        m_disposed = true;
        m_plugins.ActivePluginsCountChanged -= OnPluginsChanged;
        m_timer.Stop();
        m_timer.Dispose();
    }

    private void OnPluginsChanged(object? sender, int count) => Evaluate(DateTime.UtcNow);

    private void OnTimerElapsed(object? sender, ElapsedEventArgs e) => Evaluate(DateTime.UtcNow);
}
