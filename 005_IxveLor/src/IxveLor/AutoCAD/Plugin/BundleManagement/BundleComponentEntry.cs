/*
 * Immutable record describing one component: its app and module names, an optional resolved DLL
 * path, load triggers, version and platform limits, and flags for whether the DLL exists, is
 * loaded and is compatible.
 */
using System;
using System.Collections.Generic;

namespace IxveLor.AutoCAD.Plugin.BundleManagement;

public record BundleComponentEntry
{
    public required string AppName { get; init; }
    public required string ModuleName { get; init; }
    public string? ResolvedDllPath { get; init; }
    public string AppType { get; init; } = ".Net";
    public string? AppDescription { get; init; }
    public bool LoadOnAutoCADStartup { get; init; }
    public bool LoadOnCommandInvocation { get; init; }
    public string? Version { get; init; }
    public string? Platform { get; init; }
    public string? OS { get; init; }
    public string? SeriesMin { get; init; }
    public string? SeriesMax { get; init; }
    public bool IsDllLoaded { get; init; }
    public bool DllExists { get; init; }
    public bool IsCompatibleWithCurrentAutoCAD { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate without a null check when no commands
    /// are given.
    /// </summary>
    public IReadOnlyList<string> Commands { get; init; } = Array.Empty<string>();
}
