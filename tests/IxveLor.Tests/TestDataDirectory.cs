using System.Runtime.CompilerServices;

namespace IxveLor.Tests;

/// <summary>
/// Points the product's data root (IXVELOR_DATA_DIR) at a fresh temporary folder before any test
/// runs, so logs, settings and caches written by the code under test never touch the user's profile.
/// </summary>
internal static class TestDataDirectory
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "ixvelor-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("IXVELOR_DATA_DIR", Root);
    }
}
