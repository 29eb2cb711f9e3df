/*
 * Resolves the data directory to an environment variable's value when it is set and not blank, and
 * otherwise to a fixed folder under local application data.
 */
using App.Strings;

namespace Licensing;

internal static class DataPaths
{
    private const string DataDirectoryVariable = "IXVELOR_DATA_DIR";

    internal static string ResolveDataDirectory()
    {
        string? dataDirectory = Environment.GetEnvironmentVariable(StringCache.GetString367());
        if (!string.IsNullOrWhiteSpace(dataDirectory))
        {
            return dataDirectory;
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringCache.GetString368());
    }
}
