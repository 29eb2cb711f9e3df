namespace Syberio.Commands.User.Services;

/// <summary>Localization keys of the bundle removal; the value of a key is its name.</summary>
public static class LocalizedString
{
    public const string PLUGIN_NAME = "PLUGIN_NAME";
    public const string USERPANEL_ACTION_NEED_AUTOCAD_CLOSED = "USERPANEL_ACTION_NEED_AUTOCAD_CLOSED";
    public const string USERPANEL_ACTION_CONFIRM = "USERPANEL_ACTION_CONFIRM";
    public const string BUNDLE_DELETE_LOCK_CULPRIT = "BUNDLE_DELETE_LOCK_CULPRIT";
    public const string BUNDLE_DELETE_LOCK = "BUNDLE_DELETE_LOCK";
}

/// <summary>Fixed texts of the bundle removal.</summary>
public static class BundleRemovalStrings
{
    /// <summary>Reported when a bundle folder stays after every attempt and no lock holder is known.</summary>
    public const string DeleteFailed = "The bundle folder could not be deleted.";
}
