namespace IxveLor.Infrastructure.Updates;

/// <summary>
/// Where the panel's records for other processes (the panel-close hold and other update flags)
/// live: <c>%LOCALAPPDATA%\IxveLor</c>. The plug-in's <c>UpdateFlagFile.RootDirectory</c>
/// resolves the same folder, so both sides read one file.
/// </summary>
public static class RegistrationStore
{
    public const string DirectoryName = "IxveLor";

    /// <summary>The user's local data folder.</summary>
    public static string DataRoot() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The records folder under <paramref name="dataRoot"/>.</summary>
    public static string RegistrationStoreRoot(string dataRoot)
    {
        ArgumentNullException.ThrowIfNull(dataRoot);
        return Path.Combine(dataRoot, DirectoryName);
    }
}
