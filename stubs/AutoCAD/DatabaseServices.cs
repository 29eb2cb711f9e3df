// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices: the host services that name the product's registry key.
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>The HKLM key of the running release, built from <see cref="Application.Version"/>.</summary>
        public string MachineRegistryProductRootKey =>
            $@"Software\Autodesk\AutoCAD\R{Application.Version.Major}.{Application.Version.Minor}\ACAD-0001:409";
    }
}
