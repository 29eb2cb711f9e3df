using System;
using System.IO;
using App.ErrorReporting;

namespace IxveLor.AutoCAD.Plugin.Diagnostics;

/// <summary>
/// Reads the deployed client configuration file and decides from it whether this
/// installation counts as a production one. A missing file, or one without the expected
/// values, is a no.
/// </summary>
public static class PluginProductionAddress
{
    public static bool IsProductionByClientConfig()
    {
        return Decide(ReadClientJson());
    }

    /// <summary>
    /// The decision over the file's TEXT, isolated from the file system and the
    /// environment so it can be tested as pure input.
    /// </summary>
    public static bool Decide(string json)
    {
        // A null text, a parse failure or a non-object root all mean not production.
        JsonHelper.JsonValue root = json == null ? null : JsonHelper.Parse(json);
        if (root == null || root.GetKind() != JsonHelper.JsonKind.Object)
        {
            return false;
        }

        // An absent or empty primary value is a no before any path selection happens.
        string primary = root.GetMember(StringTable.ca()).AsString();
        if (primary == null || primary.Length == 0)
        {
            return false;
        }

        // The mode falls back to 3 when that member is absent; missing alternative paths become
        // empty strings.
        string selected = PathSelector.SelectPath(
            root.GetMember(StringTable.cB()).AsInt(3),
            primary,
            root.GetMember(StringTable.cb()).AsString() ?? string.Empty,
            root.GetMember(StringTable.cC()).AsString() ?? string.Empty,
            root.GetMember(StringTable.cc()).AsString() ?? string.Empty);
        if (string.IsNullOrEmpty(selected))
        {
            return false;
        }

        // Production only when the selected path is the primary one.
        return PathSelector.PathsEqual(selected, primary);
    }

    private static string ReadClientJson()
    {
        try
        {
            // The file sits in the data directory resolved from the environment; a missing file
            // reads as null.
            string machineFile = Path.Combine(DataDirectoryResolver.GetDataDirectory(DataDirectoryResolver.ReadDataDirFromEnvironment()), StringTable.cD());
            return File.Exists(machineFile) ? File.ReadAllText(machineFile) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }
}
