using Microsoft.Win32;
using System.IO;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>
/// Resolves the installed <c>IxveLor.UserPanel.exe</c> location with a chain:
/// registry (<c>HKCU</c> first, then <c>HKLM</c> via probing both views), then <c>%ProgramFiles%</c>, then
/// alongside the loaded plugin, then <c>%LocalAppData%</c>, then optionally <c>%AppData%</c>.
/// </summary>
public static class UserPanelPathResolver
{
	/// <summary>Executable file name of the user panel.</summary>
	public const string UserPanelExeName = "IxveLor.UserPanel.exe";

	/// <summary><c>SOFTWARE</c>-relative subkey shared by both per-user (HKCU) and per-machine (HKLM) lookups.</summary>
	public const string InstallPathRegistryKey = @"Software\IxveLor\UserPanel";

	/// <summary>Value name under <see cref="InstallPathRegistryKey" /> that stores the install folder or executable path.</summary>
	public const string InstallPathRegistryValueName = "InstallPath";

	/// <summary>Returns the first existing candidate path, or null when none exists.</summary>
	public static string? Resolve(string? assemblyDirectory, bool includeRoamingAppData = false)
	{
		// A per-user value wins over any per-machine value, even when the per-user path does not
		// exist on disk.
		var registry = ReadInstallPathFromCurrentUser() ?? ReadInstallPathFromRegistry();
		var candidates = BuildCandidates(
			registry,
			assemblyDirectory,
			GetFolder(Environment.SpecialFolder.ProgramFiles),
			GetFolder(Environment.SpecialFolder.LocalApplicationData),
			includeRoamingAppData ? GetFolder(Environment.SpecialFolder.ApplicationData) : null);

		return SelectFirstExisting(candidates, File.Exists);
	}

	/// <summary>Builds the ordered, de-duplicated candidate list without touching the file system.</summary>
	public static IReadOnlyList<string> BuildCandidates(
		string? registryInstallPath,
		string? assemblyDirectory,
		string? programFilesDirectory,
		string? localAppDataDirectory,
		string? roamingAppDataDirectory)
	{
		// Order below is the search priority: registry, Program Files, plugin folder, local
		// AppData, roaming AppData.
		var list = new List<string>(5);
		AddUnique(list, NormalizeInstallPath(registryInstallPath));
		AddUnique(
			list,
			Combine(
				programFilesDirectory,
				"IxveLor",
				"UserPanel",
				UserPanelExeName));
		// A null or blank assembly directory makes Combine return null, which AddUnique then
		// drops.
		AddUnique(list, Combine(assemblyDirectory!, UserPanelExeName));
		AddUnique(
			list,
			Combine(
				localAppDataDirectory,
				"IxveLor",
				"UserPanel",
				UserPanelExeName));
		AddUnique(
			list,
			Combine(
				roamingAppDataDirectory,
				"IxveLor",
				"UserPanel",
				UserPanelExeName));
		return list;
	}

	/// <summary>Returns the first non-null, non-empty candidate for which <paramref name="fileExists" /> returns true.</summary>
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

		foreach (var candidate in candidates)
		{
			if (!string.IsNullOrWhiteSpace(candidate) && fileExists(candidate!))
			{
				return candidate;
			}
		}

		return null;
	}

	/// <summary>Normalizes registry value: trim, strip wrapping quotes, and append <c>IxveLor.UserPanel.exe</c> when missing.
	/// Returns null for anything that is not a syntactically valid path (so it does not poison the candidate list).</summary>
	public static string? NormalizeInstallPath(string? rawValue)
	{
		if (string.IsNullOrWhiteSpace(rawValue))
		{
			return null;
		}

		// Quotes are stripped between trims so values like " \"C:\\X\" " reduce to C:\X.
		var trimmed = rawValue!.Trim().Trim('"').Trim();
		if (trimmed.Length == 0)
		{
			return null;
		}

		try
		{
			// Relative paths are rejected because they would resolve against the host's current
			// directory.
			if (!Path.IsPathRooted(trimmed))
			{
				return null;
			}

			return Path.GetFullPath(
				trimmed.EndsWith(UserPanelExeName, StringComparison.OrdinalIgnoreCase)
					? trimmed
					: Path.Combine(trimmed, UserPanelExeName));
		}
		catch (ArgumentException) { return null; }
		catch (NotSupportedException) { return null; }
		catch (PathTooLongException) { return null; }
		catch (System.Security.SecurityException) { return null; }
	}

	/// <summary>Reads the install path from the per-user registry key; null when missing or inaccessible.</summary>
	public static string? ReadInstallPathFromCurrentUser()
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(InstallPathRegistryKey);
			return key?.GetValue(InstallPathRegistryValueName) as string;
		}
		catch (System.Security.SecurityException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
		catch (IOException) { return null; }
	}

	/// <summary>Reads the per-machine install path, 64-bit registry view first, then the 32-bit view. Null when neither key exists.</summary>
	public static string? ReadInstallPathFromRegistry()
	{
		// The 64-bit view is tried first; on a 32-bit OS both views read the same hive.
		return ReadFromView(RegistryView.Registry64) ?? ReadFromView(RegistryView.Registry32);
	}

	private static string? ReadFromView(RegistryView view)
	{
		try
		{
			using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
			using var key = hive.OpenSubKey(InstallPathRegistryKey);
			return key?.GetValue(InstallPathRegistryValueName) as string;
		}
		catch (System.Security.SecurityException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
		catch (IOException) { return null; }
	}

	private static void AddUnique(List<string> list, string? candidate)
	{
		if (string.IsNullOrWhiteSpace(candidate))
		{
			return;
		}

		foreach (var existing in list)
		{
			// Comparison ignores case because Windows paths are case-insensitive.
			if (string.Equals(existing, candidate, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
		}

		list.Add(candidate!);
	}

	private static string? Combine(string? head, params string[] parts)
	{
		// Missing special folders (empty path) produce no candidate instead of a relative path.
		if (string.IsNullOrWhiteSpace(head))
		{
			return null;
		}

		try
		{
			var result = head!;
			foreach (var part in parts)
			{
				// Path.Combine throws ArgumentException on invalid path characters; that candidate
				// is then dropped.
				result = Path.Combine(result, part);
			}

			return result;
		}
		catch (ArgumentException) { return null; }
	}

	private static string? GetFolder(Environment.SpecialFolder folder)
	{
		try
		{
			var path = Environment.GetFolderPath(folder);
			return string.IsNullOrWhiteSpace(path) ? null : path;
		}
		catch (ArgumentException) { return null; }
		catch (PlatformNotSupportedException) { return null; }
	}
}
