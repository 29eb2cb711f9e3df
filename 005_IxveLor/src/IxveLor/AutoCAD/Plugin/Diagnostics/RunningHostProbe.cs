using System;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using IxveLor.Infrastructure.Diagnostics;
using Microsoft.Win32;

namespace IxveLor.AutoCAD.Plugin.Diagnostics;

/// <summary>
/// The plugin's answer to "which host product are you running in": read from the host at
/// runtime, never assumed. A fact that cannot be read is reported as unknown (<c>null</c>)
/// rather than guessed.
/// </summary>
public static class RunningHostProbe
{
    /// <summary>
    /// Declares the running host product, its version and release code to
    /// <see cref="IxveLor.Infrastructure.Diagnostics.RunningHost"/>. Composed from
    /// <see cref="Read"/>, the same probe the signal sink uses, so the two cannot disagree.
    /// </summary>
    public static void DeclareToInfrastructure()
    {
        Facts host = Read();
        RunningHost.Declare(host.App, host.Version, host.ReleaseCode);
    }

    public sealed class Facts
    {
        public Facts(string app, string version, string releaseCode)
        {
            App = app;
            Version = version;
            ReleaseCode = releaseCode;
        }

        /// <summary>The product name read from the registry. Null when unreadable.</summary>
        public string App { get; }

        /// <summary>The host's full version. Null when unreadable.</summary>
        public string Version { get; }

        /// <summary>The release code, or the major.minor series when none is found. Null when neither is readable.</summary>
        public string ReleaseCode { get; }
    }

    public static Facts Read()
    {
        string productRootKey = null;
        Version version = null;

        // Each host read is guarded on its own; a failure leaves that fact null rather than
        // stopping the probe.
        try { productRootKey = HostApplicationServices.Current?.MachineRegistryProductRootKey; } catch { }
        try { version = Application.Version; } catch { }

        return Describe(productRootKey, version, static key =>
        {
            using RegistryKey product = Registry.LocalMachine.OpenSubKey(key);
            // Falls back to a second registry value when the first is absent or not a string.
            return (product?.GetValue(StringTable.cw()) as string) ?? (product?.GetValue(StringTable.cX()) as string);
        });
    }

    /// <summary>
    /// Registry access is injected so the composition can be tested without a registry.
    /// </summary>
    public static Facts Describe(string productRootKey, Version version, Func<string, string> productNameOf)
    {
        if (productNameOf == null) throw new ArgumentNullException(nameof(productNameOf));

        string releaseCode = ReleaseCodeOf(productRootKey);
        // With no release code in the key, the major.minor series stands in; with neither, the
        // fact stays null.
        string series = releaseCode ?? (version == null ? null : $"{StringTable.cm()}{version.Major}{StringTable.CD()}{version.Minor}");

        string productName = null;
        if (!string.IsNullOrWhiteSpace(productRootKey))
        {
            // A throwing lookup is treated the same as an unreadable name.
            try { productName = productNameOf(productRootKey); } catch { }
        }

        return new Facts(
            app: string.IsNullOrWhiteSpace(productName) ? null : productName,
            version: version?.ToString(),
            releaseCode: series);
    }

    private static readonly Regex ReleaseCodeRegex = new(
        StringTable.cx(),
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The first segment of the product root key that carries the release-code shape, or
    /// null when no segment does or no key is given.
    /// </summary>
    public static string ReleaseCodeOf(string productRootKey) =>
        string.IsNullOrWhiteSpace(productRootKey)
            ? null
            : productRootKey.Split('\\').FirstOrDefault(ReleaseCodeRegex.IsMatch);
}
