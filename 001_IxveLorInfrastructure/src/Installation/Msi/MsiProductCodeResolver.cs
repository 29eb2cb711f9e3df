/*
 * Chooses which MSI product code to uninstall, from the registry entries that share an upgrade
 * code, a marker code and a server code, and turns the registry state after an uninstall into a
 * verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxveLor.Infrastructure.Installation.Msi;

public static class MsiProductCodeResolver
{
    public enum Source
    {
        None,
        Registry,
        Marker,
        Server,
    }

    public enum NotInstalledVerdict
    {
        CleanUpLeftovers,
        CleanUpLeftoversRegistrationCorrupted,
        NotRemoved,
    }

    public sealed record Choice(Guid? ProductCode, Source From, IReadOnlyList<string>? AmbiguousVersions)
    {
        public bool IsRefused => AmbiguousVersions is not null;
    }

    public static Choice Choose(
        IReadOnlyList<MsiRegistryInfo> installedByUpgradeCode,
        Guid? markerCode,
        Guid? serverCode)
    {
        ArgumentNullException.ThrowIfNull(installedByUpgradeCode);
        if (installedByUpgradeCode.Count == 1)
            return new Choice(installedByUpgradeCode[0].ProductCode, Source.Registry, null);
        if (installedByUpgradeCode.Count > 1)
        {
            // With several installed products, the marker code wins over the server code, but only
            // if it names one of them; e.g. entries A and B, marker C, server B picks B, tagged
            // Registry.
            foreach (Guid? preferred in new[] { markerCode, serverCode })
                if (preferred is { } code && installedByUpgradeCode.Any(p => p.ProductCode == code))
                    return new Choice(code, Source.Registry, null);
            // No preference matched, so no code is returned, and each entry's version (or an empty
            // string when missing) is listed so the refusal can be explained.
            return new Choice(null, Source.None,
                installedByUpgradeCode.Select(p => p.DisplayVersion ?? string.Empty).ToList());
        }
        if (markerCode is { } marker)
            return new Choice(marker, Source.Marker, null);
        if (serverCode is { } server)
            return new Choice(server, Source.Server, null);
        return new Choice(null, Source.None, null);
    }

    public static bool UninstallTookEffect(bool registryStillShowsProduct) => !registryStillShowsProduct;

    /// <summary>
    /// The verdict splits only when the product is still in the registry: a registry-sourced code
    /// means corrupted registration, otherwise not removed.
    /// </summary>
    public static NotInstalledVerdict On1605(bool registryStillShowsProduct, bool codeFromRegistry)
    {
        if (registryStillShowsProduct)
            return codeFromRegistry
                ? NotInstalledVerdict.CleanUpLeftoversRegistrationCorrupted
                : NotInstalledVerdict.NotRemoved;
        return NotInstalledVerdict.CleanUpLeftovers;
    }
}
