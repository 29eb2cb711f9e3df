using System;
using System.IO;
using IxveLor.Infrastructure.Profiles;

namespace App.ErrorReporting
{
    /// <summary>
    /// Resolves the local data root: explicit override first, then the LocalAppData special folder.
    /// </summary>
    internal static class DataDirectoryResolver
    {
        public const string DataDirEnvVar = "IXVELOR_DATA_DIR";

        /// <summary>Returns <paramref name="value"/> unless it is null, empty or whitespace.</summary>
        public static string? NullIfBlank(string? value)
        {
            // Whitespace-only values count as unset, so an override of "   " falls back to
            // LocalAppData.
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return null;
        }

        /// <summary>Reads the data-directory override from the environment, treating blank values as unset.</summary>
        public static string? ReadDataDirFromEnvironment()
            => NullIfBlank(Environment.GetEnvironmentVariable(DataDirEnvVar));

        /// <summary>Returns the override when given, else the data subfolder beneath <paramref name="localAppData"/>.</summary>
        public static string ResolveDataDir(string? dataDirOverride, string localAppData)
            => dataDirOverride ?? Path.Combine(localAppData, PlatformIdentity.PluginDataDirName);

        /// <summary>Production entry: resolves against the Windows LocalAppData special folder.</summary>
        public static string GetDataDirectory(string? dataDirOverride)
            => ResolveDataDir(dataDirOverride, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }
}
