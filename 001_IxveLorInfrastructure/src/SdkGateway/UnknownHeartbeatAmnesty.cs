namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// The forward-warm-up AMNESTY registry. A <c>/register</c>
/// that resolved successfully forgives the NEXT upstream
/// <c>unknown_plugin_instance</c> heartbeat answer for that plugin instance, so
/// the benign register→heartbeat race happens once per instance rather than per
/// message. Forgive-once, bounded.
/// </summary>
public sealed class UnknownHeartbeatAmnesty
{
    /// <summary>
    /// This caps the set size; entries are never removed, so after 64 distinct instances every
    /// later TryForgive returns false.
    /// </summary>
    public const int MaxForgiven = 64;

    /// <summary>
    /// Ordinal comparison means instance ids that differ only in case are forgiven separately.
    /// </summary>
    private readonly HashSet<string> _forgiven = new(StringComparer.Ordinal);
    private readonly object _sync = new();

    /// <summary>
    /// Forgives the next heartbeat amnesty for this instance. Returns false
    /// when the instance is already forgiven or the bound is already hit
    /// (a degenerate caller) — steady-state callers never trip it.
    /// </summary>
    public bool TryForgive(string pluginInstanceId)
    {
        // A null or empty id is rejected without taking the lock or using up a slot.
        if (string.IsNullOrEmpty(pluginInstanceId))
        {
            return false;
        }

        lock (_sync)
        {
            if (_forgiven.Contains(pluginInstanceId))
            {
                return false;
            }

            // The duplicate check comes first, so a repeat id returns false whether or not the cap
            // is reached.
            if (_forgiven.Count >= MaxForgiven)
            {
                return false;
            }

            _forgiven.Add(pluginInstanceId);
            return true;
        }
    }
}
