using IxveLor.AutoCAD.Plugin.Diagnostics;

namespace App.ErrorReporting
{
    /// <summary>Which host product the plug-in runs in, by its canonical name.</summary>
    internal static class ProductDetector
    {
        /// <summary>The running host's product name in canonical spelling, or null when unread or unknown.</summary>
        public static string DetectProduct() => ProductNameMatcher.NormalizeProductName(RunningHostProbe.Read().App);
    }
}
