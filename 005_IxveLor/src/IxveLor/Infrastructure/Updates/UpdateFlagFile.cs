using IxveLor.Infrastructure.Profiles;

namespace IxveLor.Infrastructure.Updates;

/// <summary>Where the update flag files (such as the panel-close hold) live: the platform's data folder.</summary>
public static class UpdateFlagFile
{
	public static string RootDirectory() => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		PlatformIdentity.PluginDataDirName);
}
