/*
 * Records the folder that holds the UserPanel executable as the InstallPath string under the
 * current user's registry key, which is the value UserPanelPathResolver.Resolve reads first.
 * Advertise returns the folder it wrote. It returns null when the folder is blank, lacks the
 * executable, SharedPaths.IsIsolated is true, the key cannot be created, or a security, access or
 * I/O error occurs.
 */
using System.IO;
using IxveLor.Infrastructure.SharedSettings;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>
/// Registers the UserPanel install folder in the current user's registry.
/// </summary>
public static class UserPanelSelfRegistration
{
    public const string RegistryKey = @"Software\IxveLor\UserPanel";
    public const string ValueName = "InstallPath";

    /// <summary>
    /// Writes HKCU InstallPath when the UserPanel executable exists in the folder and shared paths are not isolated.
    /// </summary>
    public static string? Advertise(string? installDirectory = null)
    {
        try
        {
            string root = installDirectory ?? AppContext.BaseDirectory;
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            // Trailing separators are removed, so C:\Apps\UserPanel\ is stored as
            // C:\Apps\UserPanel. When the resolver reads this folder value, it appends the
            // executable name.
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string exe = Path.Combine(root, UserPanelPathResolver.UserPanelExeName);
            if (!File.Exists(exe))
            {
                return null;
            }

            if (SharedPaths.IsIsolated)
            {
                return null;
            }

            using Microsoft.Win32.RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            if (key is null)
            {
                return null;
            }

            key.SetValue(ValueName, root, RegistryValueKind.String);
            return root;
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
