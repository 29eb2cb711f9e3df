namespace IxveLor.Infrastructure.Profiles;

/// <summary>Names the platform's own folders.</summary>
public static class PlatformIdentity
{
    /// <summary>The platform's data folder under LocalAppData (the same root 001's runtime records use).</summary>
    public const string PluginDataDirName = "IxveLor";
}
