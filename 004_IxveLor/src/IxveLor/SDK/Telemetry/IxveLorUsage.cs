/*
 * Keeps one shared UsageReporter per product key, creating it on first request and logging the key
 * prefix with the calling assembly's name. Every non-blank request also calls
 * AgreementStore.EnsureTelemetryConsent for that key.
 */
using System.Collections.Concurrent;
using System.Reflection;
using App.Strings;
using IxveLor.SDK;
using Licensing;

namespace IxveLor.SDK.Telemetry;

public static class IxveLorUsage
{
    private static readonly ConcurrentDictionary<string, UsageReporter> Reporters = new(
        StringComparer.Ordinal);

    /// <summary>
    /// NoInlining keeps this method a real call frame, so Assembly.GetCallingAssembly names the
    /// assembly that called For.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static UsageReporter For(string productKey)
    {
        Assembly assembly = Assembly.GetCallingAssembly();
        if (string.IsNullOrWhiteSpace(productKey))
        {
            IxveLorLicense.WriteDiagnostic(
                "[IxveLor] " + assembly.GetName().Name + StringCache.GetString18());
            // A blank key gets a new reporter that is not cached and skips the consent call.
            return new UsageReporter(string.Empty);
        }

        UsageReporter reporter = Reporters.GetOrAdd(productKey, _ =>
        {
            IxveLorLicense.WriteDiagnostic(
                StringCache.Gh() + KeyTail(productKey) +
                StringCache.GetString78() + assembly.GetName().Name +
                StringCache.GetString18());
            return new UsageReporter(productKey);
        });
        AgreementStore.EnsureTelemetryConsent(productKey);
        return reporter;
    }

    private static string KeyTail(string productKey)
    {
        // A 12-character key logs as its first 8 characters plus an ellipsis; keys of 8 or fewer
        // appear whole.
        return productKey.Length > 8
            ? productKey.Substring(0, 8) + "…"
            : productKey;
    }

}
