using System.Security.Principal;

namespace IxveLor.Infrastructure.Plugin;

/// <summary>
/// Well-known Autodesk <c>ApplicationPlugins</c> locations used to find the platform bundle and the product folders.
/// </summary>
public static class AutodeskBundlePaths
{
	public const string PlatformBundleFolderName = "ggplatform.bundle";
	private const string AutodeskFolderName = "Autodesk";
	private const string AppPluginsFolderName = "ApplicationPlugins";

	/// <summary>The folder under Autodesk that holds the bundles (the snapshot's ProgramData and %APPDATA% roots).</summary>
	public const string BundleName = AppPluginsFolderName;

	/// <summary>Bundle folder names, the current platform bundle first, then the legacy one.</summary>
	public static IReadOnlyList<string> PlatformBundleFolderNames { get; } = new[]
	{
		PlatformBundleFolderName,
		"ggsuite.bundle"
	};

	/// <summary>Fully qualified <c>ApplicationPlugins</c> directory under Program Files (<c>ProgramFiles</c> + Autodesk\ApplicationPlugins).</summary>
	public static string PlatformRoot => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
		AutodeskFolderName,
		AppPluginsFolderName);

	/// <summary>Directory that contains the managed <c>ggplatform.bundle</c> (under <see cref="PlatformRoot" />).</summary>
	public static string PlatformBundle => Path.Combine(PlatformRoot, PlatformBundleFolderName);

	/// <summary>Bundle path with the trusted-path suffix appended.</summary>
	public static string PlatformBundleTrustedPath => PlatformBundle + ".xrx";

	/// <summary><c>ApplicationPlugins</c> directory under <c>ProgramData</c>.</summary>
	public static string ProductsRoot => Combine(Environment.SpecialFolder.CommonApplicationData);

	/// <summary>True when the current token is a member of the local Administrators group (elevated).</summary>
	public static bool RunningElevated
	{
		get
		{
			try
			{
				using var id = WindowsIdentity.GetCurrent();
				var p = new WindowsPrincipal(id);
				// Under UAC a filtered token reports false here even for an administrator account.
				return p.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	/// <summary>Installation search order: <see cref="PlatformRoot" /> first, then the <c>ApplicationPlugins</c> folders under
	/// Program Files (x86), <c>ProgramData</c> and <c>%APPDATA%</c>.</summary>
	public static IReadOnlyList<string> AllScanRoots => new[]
	{
		PlatformRoot,
		Combine(Environment.SpecialFolder.ProgramFilesX86),
		Combine(Environment.SpecialFolder.CommonApplicationData),
		Combine(Environment.SpecialFolder.ApplicationData)
	};

	private static string Combine(Environment.SpecialFolder folder)
	{
		// An empty special-folder path leaves a relative "Autodesk\ApplicationPlugins" result.
		return Path.Combine(Environment.GetFolderPath(folder), AutodeskFolderName, AppPluginsFolderName);
	}

	/// <summary><c>ProgramData</c> and <c>%APPDATA%</c> <c>ApplicationPlugins</c> locations, excluding <see cref="ProductsRoot" />.</summary>
	public static IReadOnlyList<string> ProductsLegacyRoots
	{
		get
		{
			var a = new[]
			{
				Combine(Environment.SpecialFolder.CommonApplicationData),
				Combine(Environment.SpecialFolder.ApplicationData)
			};
			var primary = ProductsRoot;
			var b = new List<string>(a.Length);
			foreach (var s in a)
			{
				// ProductsRoot is the ProgramData root, so this normally leaves only the AppData
				// root; the filter keeps ProductSearchRoots free of duplicates.
				if (!string.Equals(s, primary, StringComparison.OrdinalIgnoreCase))
				{
					b.Add(s);
				}
			}

			return b;
		}
	}

	/// <summary>Union of <see cref="ProductsRoot" /> first, then the legacy-only roots (for discovery and path probing).</summary>
	public static IReadOnlyList<string> ProductSearchRoots
	{
		get
		{
			var list = new List<string> { ProductsRoot };
			list.AddRange(ProductsLegacyRoots);
			return list;
		}
	}
}
