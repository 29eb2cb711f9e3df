/*
 * Finds the UserPanel executable by building an ordered, de-duplicated list of candidate file
 * paths and returning the first one that exists on disk. Resolve gathers the inputs: an
 * InstallPath registry value, read from the current-user hive first and then from the
 * local-machine hive (64-bit view, then 32-bit view), plus several special folders. It passes them
 * to BuildCandidates, then to SelectFirstExisting with File.Exists. Registry and folder lookups
 * turn access, I/O and platform failures into null, so an unreadable source just drops out of the
 * list instead of failing the lookup.
 */
using System.IO;
using Microsoft.Win32;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>
/// Resolves the UserPanel executable path.
/// </summary>
public static class UserPanelPathResolver
{
    public const string UserPanelExeName = "IxveLor.UserPanel.exe";
    /// <summary>
    /// UserPanelSelfRegistration writes to this same key and value name under the current-user
    /// hive.
    /// </summary>
    public const string InstallPathRegistryKey = @"Software\IxveLor\UserPanel";
    public const string InstallPathRegistryValueName = "InstallPath";

    /// <summary>
    /// Resolves best available UserPanel executable path.
    /// Preference order: registry InstallPath (HKCU, then HKLM) -> ProgramFiles default -> assemblyDirectory payload -> LocalAppData default -> optional RoamingAppData default.
    /// </summary>
    public static string? Resolve(string assemblyDirectory, bool includeRoamingAppData = false)
    {
        // The local-machine hive is read only when the current-user read yields null, meaning the
        // key or value is absent or not a string.
        string? registryOverride = ReadInstallPathFromCurrentUser() ?? ReadInstallPathFromRegistry();
        string? programFiles = GetFolderPathOrNull(Environment.SpecialFolder.ProgramFiles);
        string? localAppData = GetFolderPathOrNull(Environment.SpecialFolder.LocalApplicationData);
        // When roaming is not requested this stays null, and CombineOrNull then produces no
        // candidate for it.
        string? roamingAppData = includeRoamingAppData ? GetFolderPathOrNull(Environment.SpecialFolder.ApplicationData) : null;

        // The registry value is passed raw; BuildCandidates normalizes it before adding it.
        IReadOnlyList<string> candidates = BuildCandidates(
            registryOverride,
            assemblyDirectory,
            programFiles,
            localAppData,
            roamingAppData);

        return SelectFirstExisting(candidates, File.Exists);
    }

    /// <summary>
    /// Build candidate paths in deterministic preference order.
    /// </summary>
    public static IReadOnlyList<string> BuildCandidates(
        string? registryInstallPath,
        string? assemblyDirectory,
        string? programFilesDirectory,
        string? localAppDataDirectory,
        string? roamingAppDataDirectory)
    {
        // Five slots, one per possible source; fewer are filled when inputs are null, blank or
        // duplicates.
        List<string> candidates = new(capacity: 5);

        // The order of these calls is the preference order. If assemblyDirectory equals
        // ProgramFiles\IxveLor\UserPanel, the third path matches the second case-insensitively and
        // is dropped, so the earlier slot keeps it.
        AddCandidate(candidates, NormalizeInstallPath(registryInstallPath));
        AddCandidate(candidates, CombineOrNull(programFilesDirectory, "IxveLor", "UserPanel", UserPanelExeName));
        // Unlike the other folders, assemblyDirectory is joined directly with the executable name,
        // with no IxveLor\UserPanel subfolders.
        AddCandidate(candidates, CombineOrNull(assemblyDirectory, UserPanelExeName));
        AddCandidate(candidates, CombineOrNull(localAppDataDirectory, "IxveLor", "UserPanel", UserPanelExeName));
        AddCandidate(candidates, CombineOrNull(roamingAppDataDirectory, "IxveLor", "UserPanel", UserPanelExeName));

        return candidates;
    }

    /// <summary>
    /// Returns first existing candidate from ordered list.
    /// </summary>
    public static string? SelectFirstExisting(IEnumerable<string> candidates, Func<string, bool> fileExists)
    {
        if (candidates == null)
        {
            throw new ArgumentNullException(nameof(candidates));
        }

        if (fileExists == null)
        {
            throw new ArgumentNullException(nameof(fileExists));
        }

        // Candidates are probed in order and the loop stops at the first hit, so later paths are
        // never checked. Blank entries are skipped without calling fileExists.
        foreach (string candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && fileExists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Normalizes admin-provided path: trims, removes quotes, expands folder when not explicit exe, and returns full path.
    /// </summary>
    public static string? NormalizeInstallPath(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        // Trim('"') strips any run of leading and trailing quotes. For example, `
        // "C:\Apps\UserPanel" ` becomes C:\Apps\UserPanel.
        string clean = rawValue.Trim().Trim('"').Trim();
        if (clean.Length == 0)
        {
            return null;
        }

        // Any of the four path exceptions caught below turns a malformed value into null rather
        // than letting it escape Resolve.
        try
        {
            // Relative values are rejected instead of being resolved by GetFullPath against the
            // process's current directory.
            if (!Path.IsPathRooted(clean))
            {
                return null;
            }

            // Any path ending in .exe is taken as given, even if the file name differs from
            // UserPanelExeName; otherwise it is treated as a folder. For example,
            // C:\Apps\UserPanel becomes C:\Apps\UserPanel\IxveLor.UserPanel.exe.
            string resolved = clean.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? clean
                : Path.Combine(clean, UserPanelExeName);

            // GetFullPath collapses dot segments. For example,
            // C:\Apps\x\..\UserPanel\IxveLor.UserPanel.exe becomes
            // C:\Apps\UserPanel\IxveLor.UserPanel.exe.
            return Path.GetFullPath(resolved);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (PathTooLongException)
        {
            return null;
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads HKCU override at Software\IxveLor\UserPanel\InstallPath.
    /// </summary>
    public static string? ReadInstallPathFromCurrentUser()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(InstallPathRegistryKey);
            // The as-cast yields null for non-string value kinds such as DWORD, treating them the
            // same as a missing value.
            return key?.GetValue(InstallPathRegistryValueName) as string;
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

    /// <summary>
    /// Reads HKLM override at Software\IxveLor\UserPanel\InstallPath.
    /// Supports both 64-bit and 32-bit registry views for cross-build compatibility.
    /// </summary>
    public static string? ReadInstallPathFromRegistry()
    {
        // The 32-bit view is consulted only when the 64-bit view yields no string value.
        return ReadInstallPathFromView(RegistryView.Registry64) ?? ReadInstallPathFromView(RegistryView.Registry32);
    }

    private static string? ReadInstallPathFromView(RegistryView view)
    {
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using RegistryKey? key = hklm.OpenSubKey(InstallPathRegistryKey);
            return key?.GetValue(InstallPathRegistryValueName) as string;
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

    /// <summary>
    /// Skips blank paths and paths already present under a case-insensitive comparison, so the
    /// first occurrence keeps its position.
    /// </summary>
    private static void AddCandidate(ICollection<string> candidates, string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return;
        }

        foreach (string existing in candidates)
        {
            if (string.Equals(existing, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        candidates.Add(candidate);
    }

    /// <summary>
    /// Parts are combined one at a time. A blank root gives null, and an ArgumentException from
    /// Path.Combine also gives null.
    /// </summary>
    private static string? CombineOrNull(string? root, params string[] parts)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }

        try
        {
            string current = root;
            foreach (string part in parts)
            {
                current = Path.Combine(current, part);
            }

            return current;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static string? GetFolderPathOrNull(Environment.SpecialFolder folder)
    {
        try
        {
            string path = Environment.GetFolderPath(folder);
            // GetFolderPath returns an empty string when the folder is unavailable; that is mapped
            // to null so no candidate is built from it.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }
}
