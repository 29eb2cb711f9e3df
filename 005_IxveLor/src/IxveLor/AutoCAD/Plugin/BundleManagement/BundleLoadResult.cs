/*
 * Immutable outcome of a load attempt, built through the two factories so that success carries a
 * DLL path and failure carries an error message.
 */
namespace IxveLor.AutoCAD.Plugin.BundleManagement;

public record BundleLoadResult
{
    public bool IsSuccess { get; init; }
    public string? LoadedDllPath { get; init; }
    public string? ErrorMessage { get; init; }
    public bool RequiresRestartForFullInit { get; init; }

    /// <summary>
    /// Unless the caller passes false, a success reports that a restart is needed for full
    /// initialisation.
    /// </summary>
    public static BundleLoadResult Success(string dllPath, bool requiresRestart = true) =>
        new() { IsSuccess = true, LoadedDllPath = dllPath, RequiresRestartForFullInit = requiresRestart };

    public static BundleLoadResult Failure(string error) =>
        new() { IsSuccess = false, ErrorMessage = error };
}
