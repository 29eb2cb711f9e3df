// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime: the extension-application contract and the command attribute.
namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>What a plug-in implements so the host calls it on load and on exit.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Marks a method as a command the host runs by its global name.</summary>
    [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : System.Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }

        public string GlobalName { get; }
    }
}
