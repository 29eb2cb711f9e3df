using System.Collections.Concurrent;

namespace Licensing;

/// <summary>
/// Sync requests of the cloud-settings client. The panel's sync service picks up outbox records
/// and missing bindings on its own cycle; the pipe request that would wake it at once is not
/// known, so a request is recorded (one per product and kind until the panel has had a cycle)
/// and logged.
/// </summary>
internal static class SettingsDispatcher
{
    /// <summary>The panel's sync cycle.</summary>
    private static readonly TimeSpan CycleInterval = TimeSpan.FromSeconds(5);

    private static readonly ConcurrentDictionary<string, DateTime> Pending = new(StringComparer.Ordinal);

    /// <summary>A binding is missing: the panel should resolve the product's binding.</summary>
    internal static void QueueScheduledSync(string productKey) => Queue("scheduled", productKey);

    /// <summary>An outbox record was written: the panel should push it.</summary>
    internal static void QueueManualSync(string productKey) => Queue("manual", productKey);

    private static void Queue(string kind, string productKey)
    {
        if (string.IsNullOrEmpty(productKey))
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        string key = kind + ":" + productKey;
        if (Pending.TryGetValue(key, out DateTime since) && now - since < CycleInterval)
        {
            return;
        }

        Pending[key] = now;
        IxveLor.SDK.IxveLorLicense.WriteDiagnostic("[IxveLor Cloud Settings] " + kind + " sync queued for the panel's next cycle");
    }
}
