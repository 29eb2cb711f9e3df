namespace IxveLor.Infrastructure.Plugin;

/// <summary>How reading the AppName declarations of a bundle's PackageContents.xml ended.</summary>
public enum AppNamesOutcome
{
    Unknown,
    Read,
    NoBundleDir,
    NoManifest,
    Unreadable,
}
