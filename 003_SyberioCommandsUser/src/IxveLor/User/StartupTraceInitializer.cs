/*
 * Records the User module's start in the startup trace once, when the module loads.
 */
using System.Runtime.CompilerServices;
using IxveLor.Infrastructure.Diagnostics;
namespace IxveLor.User
{
    internal static class StartupTraceInitializer
    {
        [ModuleInitializer]
        internal static void RecordProcessStart() => StartupTrace.RecordStart("User");
    }
}
