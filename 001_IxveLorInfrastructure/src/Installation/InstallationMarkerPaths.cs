namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Where the current installation's identity is recorded.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>
/// <description>
/// <b>Machine scope</b> (<c>%CommonApplicationData%\IxveLor\Installations</c>).
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Per-user scope</b>: the <c>Installations</c> folder under the shared
/// local root.
/// </description>
/// </item>
/// </list>
/// </remarks>
internal static class InstallationMarkerPaths
{
    private const string VendorFolderName = "IxveLor";
    private const string MarkersFolderName = "Installations";

    /// <summary>
    /// The machine root sits under common application data, inside the vendor folder and then the
    /// markers folder.
    /// </summary>
    internal static string MachineRoot => Combine(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// The per-user root skips the vendor folder and puts the markers folder straight under the
    /// shared local root.
    /// </summary>
    internal static string UserRoot =>
        Path.Combine(SharedSettings.SharedPaths.LocalRoot, MarkersFolderName);

    /// <summary>
    /// The machine root is listed before the per-user root.
    /// </summary>
    internal static IReadOnlyList<string> AllRoots => [MachineRoot, UserRoot];

    private static string Combine(Environment.SpecialFolder folder) =>
        Path.Combine(Environment.GetFolderPath(folder), VendorFolderName, MarkersFolderName);
}
