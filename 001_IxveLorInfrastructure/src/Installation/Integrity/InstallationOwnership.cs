using System;

namespace IxveLor.Infrastructure.Installation.Integrity;

/// <summary>Which integrity points the installer repairs and which it does not.</summary>
public static class InstallationOwnership
{
    /// <summary>True when re-running the installer repairs the point.</summary>
    public static bool IsRepairableByInstaller(InstallationIntegrityPoint point) => point switch
    {
        InstallationIntegrityPoint.PlatformBundleDirectory => true,
        InstallationIntegrityPoint.PlatformBundleManifest => true,
        InstallationIntegrityPoint.PlatformBundleManifestDeclaresLoader => true,
        InstallationIntegrityPoint.PluginAssembly => true,
        InstallationIntegrityPoint.PlatformBundleCoversInstalledHosts => true,
        InstallationIntegrityPoint.BundleVersionMatchesPanel => true,
        InstallationIntegrityPoint.AutostartEntry => true,
        InstallationIntegrityPoint.PanelInstallPathPointer => true,
        InstallationIntegrityPoint.PanelUninstallRegistration => true,
        InstallationIntegrityPoint.AutoCadTrustedPath => false,
        InstallationIntegrityPoint.DisabledBundleLeftover => false,
        InstallationIntegrityPoint.ForeignPlatformBundleCopy => false,
        InstallationIntegrityPoint.RepairProductCodeResolvable => false,
        _ => throw new ArgumentOutOfRangeException(nameof(point), point, "A point without a declared ownership cannot be repaired safely.")
    };
}
