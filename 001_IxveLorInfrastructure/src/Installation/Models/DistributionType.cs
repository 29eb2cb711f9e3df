namespace IxveLor.Infrastructure.Installation.Models;

/// <summary>How a product reached the machine; the name is what the sync request sends.</summary>
public enum DistributionType
{
    /// <summary>An Autodesk <c>*.bundle</c> folder with its PackageContents.xml.</summary>
    Bundle,

    /// <summary>A plug-in DLL listed in a components.json and loaded by the platform.</summary>
    PluginDll,

    /// <summary>A product set up by its own installer (MSI).</summary>
    Installer,
}
