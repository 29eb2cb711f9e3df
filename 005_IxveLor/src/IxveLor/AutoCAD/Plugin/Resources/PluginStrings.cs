/*
 * Supplies the plug-in's English user-facing texts as static read-only properties, each returning
 * a fixed literal, so callers look a text up by key as they would in a generated resource class.
 * Nothing here depends on the current culture.
 */
namespace IxveLor.AutoCAD.Plugin.Resources
{
    /// <summary>
    /// The plug-in's user-facing texts (command line, palette, bundle manager), one property a key in the
    /// style of a generated resource class.
    /// </summary>
    public static class PluginStrings
    {
        public static string Cmd_Command => "Command";
        public static string Cmd_Commands => "Commands";
        public static string Cmd_HidePanel => "Hide the platform panel";
        public static string Cmd_Loaded => "IxveLor Platform loaded";
        public static string Cmd_OpenManager => "Open the bundle manager";
        public static string Cmd_PluginInfo => "Show plug-in information";
        public static string Cmd_RefreshData => "Refresh the bundle list";
        /// <summary>
        /// The command name is written into the text rather than read from the command, so this
        /// text changes only when it is edited here.
        /// </summary>
        public static string Cmd_SameAsMain => "Same as GGPLATFORM";
        public static string Common_Error => "Error";
        public static string Plugin_PaletteTitle => "Bundles";
        /// <summary>
        /// A composite format with one placeholder, for string.Format: passing the failure text
        /// "Access denied" gives "The platform panel could not be opened: Access denied". A call
        /// that passes no argument throws FormatException.
        /// </summary>
        public static string Plugin_PanelInitErrorFmt => "The platform panel could not be opened: {0}";
        public static string BundleManager_Title => "Bundle manager";
        public static string BundleManager_Refresh => "Refresh";
        public static string BundleManager_FilterAll => "All";
        public static string BundleManager_Loaded => "Loaded";
        public static string BundleManager_Disabled => "Disabled";
        public static string BundleManager_SortByName => "By name";
        public static string BundleManager_SortByStatus => "By status";
        public static string BundleManager_GroupIxvelor => "IxveLor";
        public static string BundleManager_GroupOther => "Other";
        public static string BundleManager_OpenUserPanel => "Open user panel";
    }
}
